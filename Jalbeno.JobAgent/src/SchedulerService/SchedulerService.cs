/*
 * ScheduleAgentJob turns a registered job into a Quartz job and cron trigger in group AgentJobs,
 * keeping the job's type name and settings XML in the Quartz data map. When the trigger fires, the
 * runner class chosen at scheduling reads these back, builds and configures the agent job and
 * executes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Serialization;
using Quartz;
using Jalbeno.JobAgent.Jobs;
using Jalbeno.JobAgent.SchedulerService.Contracts.DataContracts;
using Jalbeno.JobAgent.SchedulerService.Contracts.ServiceContracts;

namespace Jalbeno.JobAgent.SchedulerService.Implementations
{
    /// <summary>
    /// Lets the back end's JobService list the registered agent jobs and schedule them into the
    /// agent's Quartz scheduler.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SchedulerService : ISchedulerService
    {
        public const string JobGroup = "AgentJobs";

        private readonly IScheduler m_scheduler;
        private readonly Dictionary<string, IAgentJob> m_agentJobs;

        public SchedulerService(IScheduler scheduler, Dictionary<string, IAgentJob> agentJobs)
        {
            m_scheduler = scheduler;
            m_agentJobs = agentJobs;
        }

        public List<AgentJobInfo> GetAgentJobs(string cultureName)
        {
            var culture = CultureInfo.GetCultureInfo(cultureName);
            return m_agentJobs.Values.Select(j => new AgentJobInfo
            {
                Id = j.Id,
                Name = j.GetName(culture),
                Description = j.GetDescription(culture),
                SettingsType = j.SettingsType
            }).ToList();
        }

        public void ScheduleAgentJob(string agentJobId, string jobName, string cronExpression, string settingsXml, Dictionary<string, string> dataMap)
        {
            // An unregistered id throws KeyNotFoundException before anything is scheduled.
            var agentJob = m_agentJobs[agentJobId];
            var jobKey = new JobKey(jobName, JobGroup);

            // Quartz reads DisallowConcurrentExecution from the job class, so the runner type
            // carries the job's concurrency rule.
            var job = JobBuilder.Create(agentJob.DisallowConcurrentExecution ? typeof(NonConcurrentAgentJobRunner) : typeof(AgentJobRunner))
                .WithIdentity(jobKey)
                .Build();
            // The caller's entries go in first, so the two reserved keys written next win on a
            // name clash.
            foreach (var entry in dataMap)
                job.JobDataMap[entry.Key] = entry.Value;
            job.JobDataMap[AgentJobRunner.TypeKey] = agentJob.GetType().AssemblyQualifiedName;
            job.JobDataMap[AgentJobRunner.SettingsXmlKey] = settingsXml;

            // An invalid cron expression throws here, before the existing job is deleted.
            var trigger = TriggerBuilder.Create()
                .WithIdentity(jobName, JobGroup)
                .WithCronSchedule(cronExpression)
                .Build();

            // Replaces a job already scheduled under this name, so that RescheduleJobs may run again.
            m_scheduler.DeleteJob(jobKey);
            // Without the delete, Quartz would reject a second job under the same key.
            m_scheduler.ScheduleJob(job, trigger);
        }
    }

    /// <summary>
    /// Runs an agent job when its trigger fires: a new instance of the registered type, configured
    /// with its settings, executed with the job's data map.
    /// </summary>
    public class AgentJobRunner : IJob, IAgentJobExecutionContext
    {
        public const string TypeKey = "AgentJob.Type";
        public const string SettingsXmlKey = "AgentJob.SettingsXml";

        public IDictionary<string, object> DataMap { get; private set; }

        public void Execute(IJobExecutionContext context)
        {
            // Quartz's default job factory creates a new runner per firing, so DataMap belongs to
            // this run only.
            DataMap = context.MergedJobDataMap.ToDictionary(e => e.Key, e => e.Value);
            // throwOnError makes an unresolvable type name fail here; the job class needs a public
            // parameterless constructor.
            var agentJob = (IAgentJob)Activator.CreateInstance(Type.GetType((string)DataMap[TypeKey], true));

            var configurable = agentJob as IConfigurable<object>;
            if (configurable != null)
            {
                // The XML root must match what XmlSerializer expects for SettingsType, or
                // Deserialize throws InvalidOperationException.
                var serializer = new XmlSerializer(Type.GetType(agentJob.SettingsType, true));
                using (var reader = new StringReader((string)DataMap[SettingsXmlKey]))
                    configurable.Configure(serializer.Deserialize(reader));
            }

            // The runner passes itself as the context, so the job sees the DataMap built above.
            agentJob.Execute(this);
        }
    }

    /// <summary>
    /// For this class, Quartz never runs two firings of the same job key at once.
    /// </summary>
    [DisallowConcurrentExecution]
    public class NonConcurrentAgentJobRunner : AgentJobRunner
    { }
}
