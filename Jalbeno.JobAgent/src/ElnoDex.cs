/*
 * Runs a Topshelf Windows service that hosts a Quartz scheduler and a net.tcp WCF scheduler
 * endpoint, then keeps asking a remote job service over WCF to reschedule its jobs until the call
 * succeeds. Main configures Topshelf, which drives JobAgentService through Start, Stop, Pause and
 * Continue. Start brings up the scheduler, builds the agent-job registry and opens a ServiceHost
 * whose SchedulerService shares that scheduler and registry. Last, Start schedules
 * NotifyJobServiceToRescheduleAllJobs on a repeating trigger. That job removes its own trigger
 * after the remote call succeeds; on failure it logs and waits for the next firing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using Topshelf;
using Quartz;
using Quartz.Impl;
using Jalbeno.JobAgent.Common;
using Jalbeno.JobAgent.Jobs;
using Jalbeno.JobAgent.ExchangeCalendarSynchronisationJob;
using Jalbeno.JobAgent.SchedulerService.Contracts.ServiceContracts;
using Jalbeno.JobAgent.SchedulerService.Implementations;
using Jalbeno.JobAgent.Properties;
using Topshelf.Logging;
using Jalbeno.WCF.JobService.Contracts.ServiceContracts;

namespace Jalbeno.JobAgent
{
    public class JobAgentService : ServiceControl, ServiceSuspend
    {
        /// <summary>
        /// Created on the first Start and kept afterwards, so a Stop followed by a Start reuses the
        /// same scheduler instance.
        /// </summary>
        private IScheduler m_scheduler;
        /// <summary>
        /// Replaced on every Start and closed on Stop, so only one host at a time holds the
        /// scheduler ports.
        /// </summary>
        private ServiceHost m_serviceHost;
        private readonly LogWriter m_log = HostLogger.Get<JobAgentService>();

        public JobAgentService()
        { }

        //----------------

        public bool Start(HostControl hostControl)
        {
            m_log.Info("Service Starting...");

            // Start Quartz Scheduler
            try
            {
                m_log.Info("Starting Quartz Scheduler...");
                // Stop only puts the scheduler in standby, so on a restart the existing instance
                // is started again instead of being fetched a second time.
                if (m_scheduler == null)
                    m_scheduler = StdSchedulerFactory.GetDefaultScheduler();

                m_scheduler.Start();
            }
            catch (Exception e)
            {
                m_log.Error("Error Starting Quartz Scheduler", e);
                // Rethrown so Topshelf treats the start as failed; the WCF host is never opened in
                // that case.
                throw;
            }


            // Stop and dispose previously started JobServiceHost
            m_serviceHost?.Close();

            // Get and register all available agent jobTypes
            Dictionary<string, IAgentJob> agentJobs = new Dictionary<string, IAgentJob>(StringComparer.OrdinalIgnoreCase)
            {
                 {"jalbeno.agentjobs.exchangesynchronisation", new ExchangeCalendarSynchronisationJob.ExchangeCalendarSynchronisationJob()}
            };

            // The registry is case-insensitive, so a lookup by a differently cased key such as
            // "Jalbeno.AgentJobs.ExchangeSynchronisation" finds the same entry; with one entry
            // this logs a count of 1.
            m_log.Info($"Found {agentJobs.Keys.Count} JobTyps: {string.Join(", ", agentJobs.Keys)}");


            // Start ServiceHost
            try
            {
                m_log.Info("Initializing SchedulerService Host...");
                // Needs the scheduler started above, because SchedulerService is constructed
                // around it and the registry.
                m_serviceHost = InitializeServiceHost(agentJobs, m_scheduler);
                m_serviceHost.Open();

                m_log.Info("Scheduler Service Started");
            }
            catch (Exception e)
            {
                m_log.Error("Error Initializing Scheduler Service", e);
                // By this point the scheduler has already started and is left running.
                throw;
            }

            // Schedule job to notify JobService to reschedule its job
            // This may have to be retried until success
            m_log.Info("Scheduling Job to signal WCF JobService to Reschedule all jobs...");
            ScheduleNotifyJobServiceToRescheduleAllJobs();

            m_log.Info("Service started");

            return true;
        }

        private void ScheduleNotifyJobServiceToRescheduleAllJobs()
        {
            IJobDetail notifyJob = JobBuilder.Create<NotifyJobServiceToRescheduleAllJobs>()
               .WithIdentity("NotifyJobServiceToRescheduleAllJobs", "Internal")
               .Build();

            // Read back through MergedJobDataMap in Execute; the setting is read once here, so a
            // changed address only applies after the next Start.
            notifyJob.JobDataMap["JobServiceAddress"] = Settings.Default.JobServiceAddress;

            // Fires immediately and then every JobServiceRetryTime minutes (5 by default) with no
            // end, so only a successful notification stops it.
            ITrigger notifyTrigger = TriggerBuilder.Create()
                .StartNow()
                .WithSimpleSchedule(b => { b.RepeatForever().WithIntervalInMinutes(Settings.Default.JobServiceRetryTime); })
                .Build();

            // A second Start schedules the same job key "NotifyJobServiceToRescheduleAllJobs" in
            // group "Internal" again; the job left by an earlier Start is deleted first, since
            // Quartz rejects a duplicate key.
            m_scheduler.DeleteJob(notifyJob.Key);
            m_scheduler.ScheduleJob(notifyJob, notifyTrigger);
        }

        /// <summary>
        /// Builds the host without opening it. With the default SchedulerServicePort of 9002, the
        /// service listens on port 9002 at path "/SchedulerService", and metadata is served on port
        /// 9003 at "/SchedulerService/mex".
        /// </summary>
        private ServiceHost InitializeServiceHost(Dictionary<string, IAgentJob> agentJobs, IScheduler scheduler)
        {
            // Create an Endpoint with an Uri

            UriBuilder uri = new UriBuilder()
            {
                Scheme = Uri.UriSchemeNetTcp,
                Host = "localhost",
                Port = Settings.Default.SchedulerServicePort,
                Path = "/SchedulerService"
            };

            m_log.Debug("Starting Service on " + uri + " ...");

            // Create the ServiceHost
            ServiceHost serviceHost = new ServiceHost(new SchedulerService.Implementations.SchedulerService(scheduler, agentJobs), new Uri(uri.ToString()));

            // Add Metadata behavior
            ServiceMetadataBehavior behavior = new ServiceMetadataBehavior();
            // The metadata behavior is needed for the IMetadataExchange endpoint added below to
            // serve a description of the service.
            serviceHost.Description.Behaviors.Add(behavior);

            // Add an endpoint
            NetTcpBinding netTcpBinding = new NetTcpBinding();
            serviceHost.AddServiceEndpoint(typeof(ISchedulerService), netTcpBinding, uri.ToString());

            // Add a MetaData Exchange Endpoint
            // On the next port: under Mono a net.tcp endpoint cannot share the port of another one.
            UriBuilder mexUri = new UriBuilder(uri.Uri) { Port = uri.Port + 1, Path = uri.Path + "/mex" };
            serviceHost.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexTcpBinding(), mexUri.Uri);

            return serviceHost;
        }

        public bool Stop(HostControl hostControl)
        {
            m_log.Info("Service Stopping...");

            // Stop and dispose previously started JobServiceHost
            m_serviceHost?.Close();

            // Standby pauses trigger firing without shutting the scheduler down, so Start can call
            // Start on it again.
            m_scheduler.Standby();

            m_log.Info("Service Stopped");

            return true;
        }

        public bool Pause(HostControl hostControl)
        {
            m_log.Info("Service Pausing...");

            // Pause and Continue only log; the scheduler and the WCF host keep running.
            m_log.Info("Service Paused");

            return true;
        }

        public bool Continue(HostControl hostControl)
        {
            m_log.Info("Service Continuing");

            m_log.Info("Service Continued");

            return true;
        }
    }

    //---------------

    // Notify JobService through wcf that it needs to reschedule all jobs
    public class NotifyJobServiceToRescheduleAllJobs : IJob
    {
        public void Execute(IJobExecutionContext context)
        {
            LogWriter log = HostLogger.Get<NotifyJobServiceToRescheduleAllJobs>();

            // This returns the value stored under the same key in
            // ScheduleNotifyJobServiceToRescheduleAllJobs.
            string jobServiceAddress = (string)context.MergedJobDataMap["JobServiceAddress"];

            if (string.IsNullOrEmpty(jobServiceAddress))
            {
                log.WarnFormat("JobServiceAddress not configured.");
                // The trigger is left in place, so this warning repeats at every interval.
                return;
            }

            log.Info($"Connecting to JobService at {jobServiceAddress} ...");
            try
            {
                ServiceProxyWrapperFactory proxyFactory = new ServiceProxyWrapperFactory(jobServiceAddress);
                log.Info("Notifying JobService to reschedule all jobs...");

                proxyFactory.GetServiceProxyWrapper<IJobService>("JobService.svc", null, null)
                    .Use(jobService => { jobService.RescheduleJobs(); });

                log.Info("Removing notification job from quartz scheduler...");
                // Removing the trigger ends the retry loop. This line runs only if RescheduleJobs
                // did not throw.
                context.Scheduler.UnscheduleJob(context.Trigger.Key);
            }
            catch (Exception e)
            {
                // Null when the trigger has no further firing, and then the retry time is left out
                // of the message; otherwise the time is shown as local time in the "G" (general)
                // format.
                string retryAt = context.Trigger.GetNextFireTimeUtc()?.DateTime.ToLocalTime().ToString("G");
                string errormsg = "Notifying JobService failed.";
                if (!string.IsNullOrEmpty(retryAt))
                    errormsg += $" Retry at {retryAt}.";

                log.Error(errormsg, e);
            }
        }
    }

    static class Program
    {
        public static void Main()
        {
            // Set working directory
            // This is important when starting topshelf as a service
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            HostFactory.Run(x =>
            {
                x.UseNLog();

                x.Service<JobAgentService>();

                x.RunAsLocalService();

                x.StartAutomatically();

                x.EnablePauseAndContinue();

                x.EnableServiceRecovery(rc =>
                {
                    // Topshelf's delay here is given in minutes, so the service is restarted 10
                    // minutes after it fails.
                    rc.RestartService(10);
                });

                // This writes only the exception message to the console.
                x.OnException(exception => Console.WriteLine("Exception thrown: " + exception.Message));

                x.SetDescription("ElnoDex");
                x.SetDisplayName("ElnoDex");
                x.SetServiceName("ElnoDex");
            });
        }
    }
}
