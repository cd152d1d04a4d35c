/*
 * Tests for the scheduler service and the Exchange calendar synchronisation job. The first
 * schedules the job through the service and waits until a run reaches FakeBackEnd with the parsed
 * settings. The second runs the job directly with a hand-built context, then reads the resulting
 * calendar folder back through the Exchange Web Services client and checks the job's certificate
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Jalbeno.JobAgent.ExchangeCalendarSynchronisationJob.Settings;
using Jalbeno.JobAgent.Jobs;
using Jalbeno.WCF.AppointmentService.Contracts.DataContracts;
using Microsoft.Exchange.WebServices.Data;
using Quartz;
using Quartz.Impl;
using Xunit;

namespace Jalbeno.JobAgent.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Minimal execution context; the job reads its connection values from this string-keyed
        /// map.
        /// </summary>
        private class Context : IAgentJobExecutionContext
        {
            public IDictionary<string, object> DataMap { get; set; }
        }

        [Fact]
        public void SchedulerServiceListsSchedulesReplacesAndRunsTheExchangeJob()
        {
            // The same default scheduler the agent tests use; it is started here so cron triggers
            // actually fire.
            var scheduler = StdSchedulerFactory.GetDefaultScheduler();
            scheduler.Start();
            var service = new SchedulerService.Implementations.SchedulerService(scheduler, new Dictionary<string, IAgentJob>
            {
                { "jalbeno.agentjobs.exchangesynchronisation", new ExchangeCalendarSynchronisationJob.ExchangeCalendarSynchronisationJob() }
            });
            // The service lists one entry per registered job, with a name localized for "en".
            var info = service.GetAgentJobs("en").Single();
            Assert.Equal("jalbeno.agentjobs.exchangesynchronisation", info.Id);
            Assert.Equal("Exchange calendar synchronisation", info.Name);

            // Serialized settings with one department id, 7, and a mail domain, which the job
            // passes on to the back end.
            var settings = "<ExchangeCalendarSynchronisationJobSettings><EmailDomain>example.org</EmailDomain>"
                + "<DepartmentIds><int>7</int></DepartmentIds></ExchangeCalendarSynchronisationJobSettings>";
            var dataMap = new Dictionary<string, string> { { "AppointmentServiceAddress", FakeBackEnd.Address } };
            var jobKey = new JobKey("Sync", "AgentJobs");
            using (var backEnd = new FakeBackEnd())
            {
                // The first cron fires at midnight on 1 January 2099 and the second every second;
                // the single trigger left shows that scheduling the same name again replaced the
                // first.
                service.ScheduleAgentJob(info.Id, "Sync", "0 0 0 1 1 ? 2099", settings, dataMap);
                service.ScheduleAgentJob(info.Id, "Sync", "0/1 * * * * ?", settings, dataMap);
                Assert.Equal("0/1 * * * * ?", ((ICronTrigger)scheduler.GetTriggersOfJob(jobKey).Single()).CronExpressionString);

                AgentTests.WaitFor(() => backEnd.AppointmentCount > 0);
                // Deleting the job stops the every-second runs before the back end is disposed.
                scheduler.DeleteJob(jobKey);
                Assert.Equal(new[] { 7 }, backEnd.DepartmentIds);
                Assert.Equal("example.org", backEnd.EmailDomain);
            }
        }

        [Fact]
        public void ExchangeJobAddsUpdatesAndDeletesAppointmentsAndSkipsPersonsWithoutEmail()
        {
            // A fresh random domain per run keeps addresses distinct from those of earlier runs.
            var domain = Guid.NewGuid().ToString("N") + ".org";
            var job = new ExchangeCalendarSynchronisationJob.ExchangeCalendarSynchronisationJob();
            // CalendarName matches the folder Subjects looks for, and the three-day range matches
            // its calendar view.
            job.Configure(new ExchangeCalendarSynchronisationJobSettings { EmailDomain = domain, CalendarName = "Duties", SynchronisationRangeLength = 3, DepartmentIds = new[] { 1 } });
            var context = new Context
            {
                DataMap = new Dictionary<string, object>
                {
                    { "AppointmentServiceAddress", FakeBackEnd.Address }, { "ExchangeServiceUrl", "https://localhost/EWS/Exchange.asmx" },
                    { "ExchangeUserName", "agent" }, { "ExchangePassword", "secret" }, { "ExchangeDomain", "EXAMPLE" }, { "ExchangeTraceEnabled", "false" }
                }
            };
            var anna = new PersonData { EmailAddress = "anna@" + domain };
            using (var backEnd = new FakeBackEnd())
            {
                // A person with no email address; the assertion below covers only Anna's calendar.
                backEnd.Appointments[new PersonData { FirstName = "Carla" }] = new List<AppointmentData> { Duty(3, "Carla") };
                backEnd.Appointments[anna] = new List<AppointmentData> { Duty(1, "Early"), Duty(2, "Late") };
                job.Execute(context);
                Assert.Equal(new[] { "Early", "Late" }, Subjects(anna.EmailAddress));

                // The job's certificate check refuses a self-signed certificate and a name mismatch.
                var check = ServicePointManager.ServerCertificateValidationCallback;
                var selfSigned = new X509Certificate2(Convert.FromBase64String(SelfSignedCertificate));
                var chain = new X509Chain();
                chain.Build(selfSigned);
                Assert.False(check(null, selfSigned, chain, SslPolicyErrors.RemoteCertificateChainErrors));
                Assert.False(check(null, selfSigned, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));

                // Appointment 1 gets a new subject and appointment 2 is dropped, so the second run
                // has to update one item and delete the other.
                backEnd.Appointments[anna] = new List<AppointmentData> { Duty(1, "Early, moved") };
                job.Execute(context);
                Assert.Equal(new[] { "Early, moved" }, Subjects(anna.EmailAddress));
            }

            // With no AppointmentServiceAddress the job returns before calling the (stopped) back end.
            context.DataMap["AppointmentServiceAddress"] = "";
            // Passes only if no exception is thrown, because the back end is already closed here.
            job.Execute(context);
        }

        private const string SelfSignedCertificate = "MIIBJjCB0QIUWNKFzCUsI5Ol5nhLeBVIHpk69R0wDQYJKoZIhvcNAQELBQAwFDESMBAGA1UEAwwJbG9jYWxob3N0MCAXDTI2MTIyNDIxMzMzMloYDzIxMjYxMTMwMjEzMzMyWjAUMRIwEAYDVQQDDAlsb2NhbGhvc3QwXDANBgkqhkiG9w0BAQEFAANLADBIAkEA1sVa7cID9a5TuyU/2Z7QBSa0Q8iygJIOupq5g9PnVLsGc15amKIFvCiUcF9YHTHG3KaKaM5xgiw90PvxduYBzwIDAQABMA0GCSqGSIb3DQEBCwUAA0EAlKpFc+WJfTJ1D5cLOxiWrB2nZrJjBkY+Ziu6Zsi740FHZ/8swZDyrWxQ8PiUh2L75Gdx013RL0avUgme1Kfm9Q==";

        private static AppointmentData Duty(int id, string subject)
        {
            // Id n runs from 6+n to 7+n hours today, e.g. Duty(1, …) from 07:00 to 08:00, so every
            // duty falls inside the three-day view.
            return new AppointmentData { Id = id, Start = DateTime.Today.AddHours(6 + id), End = DateTime.Today.AddHours(7 + id), Subject = subject };
        }

        private static IEnumerable<string> Subjects(string email)
        {
            var service = new ExchangeService();
            var calendar = CalendarFolder.Bind(service, new FolderId(WellKnownFolderName.Calendar, new Mailbox(email)));
            // Single throws unless exactly one folder named "Duties" is among the first ten child
            // folders.
            var duties = calendar.FindFolders(new FolderView(10)).Single(f => f.DisplayName == "Duties");
            // Sorted so the comparison does not depend on the order Exchange returns appointments.
            return duties.FindAppointments(new CalendarView(DateTime.Today, DateTime.Today.AddDays(3))).Select(a => a.Subject).OrderBy(s => s);
        }
    }
}
