/*
 * Integration tests for the agent's service and its proxy factory, run against FakeBackEnd on a
 * fixed local port and the process-wide default Quartz scheduler. Each test controls whether the
 * back end is up or down and then checks the counters it records.
 */
using System;
using System.Linq;
using System.Threading;
using Jalbeno.JobAgent.Common;
using Jalbeno.WCF.JobService.Contracts.ServiceContracts;
using Quartz;
using Quartz.Impl;
using Xunit;

namespace Jalbeno.JobAgent.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// Polls every 100 ms for at most 200 tries, about 20 seconds, then asserts the condition
        /// once more so that a timeout fails the test.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void NotifyJobRetriesUntilJobServiceAnswersAndStartRunsAgainAfterStop()
        {
            var scheduler = StdSchedulerFactory.GetDefaultScheduler();
            var notifyJob = new JobKey("NotifyJobServiceToRescheduleAllJobs", "Internal");
            var service = new JobAgentService();

            // JobService down: the job fires, fails and keeps its trigger.
            Assert.True(service.Start(null));
            // A previous fire time with nothing executing means the notify job has fired and
            // finished its attempt; the job still existing afterwards shows that a failed call
            // leaves it scheduled.
            WaitFor(() => scheduler.GetTriggersOfJob(notifyJob).Any(t => t.GetPreviousFireTimeUtc() != null)
                && scheduler.GetCurrentlyExecutingJobs().Count == 0);
            Assert.True(scheduler.CheckExists(notifyJob));
            Assert.True(service.Stop(null));

            using (var backEnd = new FakeBackEnd())
            {
                // The same service instance starts a second time; the notify job disappears once
                // its call gets through, and the count shows exactly one call arrived.
                Assert.True(service.Start(null));
                WaitFor(() => !scheduler.CheckExists(notifyJob));
                Assert.Equal(1, backEnd.RescheduleCount);
                Assert.True(service.Stop(null));
            }
        }

        [Fact]
        public void ProxyFactoryAsksEncodingOnceSendsTokenAndRefusesClasses()
        {
            using (var backEnd = new FakeBackEnd())
            {
                var factory = new ServiceProxyWrapperFactory(FakeBackEnd.Address);
                factory.GetServiceProxyWrapper<IJobService>().Use(s => s.RescheduleJobs());
                factory.GetServiceProxyWrapper<IJobService>(token: "secret").Use(s => s.RescheduleJobs());

                // A single GetServiceInfo call across two proxies shows the factory reuses the
                // encoding it learned; the header comes from the second, tokened call.
                Assert.Equal(1, backEnd.ServiceInfoCount);
                Assert.Equal(2, backEnd.RescheduleCount);
                Assert.Equal("Bearer secret", backEnd.Authorization);
                Assert.Throws<ArgumentException>(() => factory.GetServiceProxyWrapper<FakeBackEnd>());
            }
        }

        [Fact]
        public void ProxyFactoryFallsBackToMtomWhileSystemServiceIsDownAndAsksAgain()
        {
            var factory = new ServiceProxyWrapperFactory(FakeBackEnd.Address);
            var mtomProxy = factory.GetServiceProxyWrapper<IJobService>();
            using (var backEnd = new FakeBackEnd())
            {
                // The Text service refuses the Mtom proxy made while SystemService was down.
                var refused = Assert.ThrowsAny<Exception>(() => mtomProxy.Use(s => s.RescheduleJobs()));
                Assert.Contains("multipart", refused.Message);
                factory.GetServiceProxyWrapper<IJobService>().Use(s => s.RescheduleJobs());
                // The new proxy asked for the encoding again, since the query made while the back
                // end was down never reached it; the refused Mtom call never reached
                // RescheduleJobs either.
                Assert.Equal(1, backEnd.ServiceInfoCount);
                Assert.Equal(1, backEnd.RescheduleCount);
            }
        }
    }
}
