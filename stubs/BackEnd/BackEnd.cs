// Stand-in for the back end's WCF services JobService, SystemService and AppointmentService, which
// the agent calls at http://localhost:9999. It serves them over BasicHttpBinding with Text encoding,
// reads its jobs, persons and appointments from BackEnd.xml beside it, and schedules the jobs on the
// agent's SchedulerService when asked to reschedule. Stop it with Ctrl+C.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Jalbeno.JobAgent.SchedulerService.Contracts.ServiceContracts;
using Jalbeno.WCF.AppointmentService.Contracts.DataContracts;
using Jalbeno.WCF.AppointmentService.Contracts.ServiceContracts;
using Jalbeno.WCF.Common.Contracts.DataContracts;
using Jalbeno.WCF.JobService.Contracts.ServiceContracts;
using Jalbeno.WCF.SystemService.Contracts.DataContracts;
using Jalbeno.WCF.SystemService.Contracts.ServiceContracts;

namespace BackEnd
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class BackEnd : IJobService, ISystemService, IAppointmentService
    {
        private static readonly XElement Data = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackEnd.xml"));

        public static void Main()
        {
            // One host per service: Mono's HTTP transport hangs when one host serves several endpoints.
            var backEnd = new BackEnd();
            foreach (var contract in new[] { typeof(IJobService), typeof(ISystemService), typeof(IAppointmentService) })
            {
                var host = new ServiceHost(backEnd, new Uri($"http://localhost:9999/{contract.Name.Substring(1)}.svc"));
                host.AddServiceEndpoint(contract, new BasicHttpBinding { MessageEncoding = WSMessageEncoding.Text, MaxReceivedMessageSize = int.MaxValue }, "");
                host.Open();
            }
            Console.WriteLine("Back end listening at http://localhost:9999 (JobService.svc, SystemService.svc, AppointmentService.svc); Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void RescheduleJobs()
        {
            var address = (string)Data.Attribute("SchedulerServiceAddress");
            Console.WriteLine($"RescheduleJobs: connecting to the agent's SchedulerService at {address} ...");
            var factory = new ChannelFactory<ISchedulerService>(new NetTcpBinding(), address);
            var schedulerService = factory.CreateChannel();
            var agentJobs = schedulerService.GetAgentJobs("en");
            Console.WriteLine("Agent jobs: " + string.Join(", ", agentJobs.Select(j => $"{j.Id} ({j.Name})")));
            foreach (var job in Data.Elements("Job").Where(j => agentJobs.Any(a => a.Id == (string)j.Attribute("Id"))))
            {
                Console.WriteLine($"Scheduling {(string)job.Attribute("Name")} with cron {(string)job.Attribute("Cron")}");
                schedulerService.ScheduleAgentJob((string)job.Attribute("Id"), (string)job.Attribute("Name"), (string)job.Attribute("Cron"),
                    job.Element("Settings").Elements().First().ToString(),
                    job.Element("DataMap").Elements().ToDictionary(e => (string)e.Attribute("Key"), e => (string)e.Attribute("Value")));
            }
            factory.Close();
        }

        public ServiceInfo GetServiceInfo()
        {
            return new ServiceInfo { MessageEncoding = ServiceMessageEncoding.Text };
        }

        public DepartmentAppointmentData GetDepartmentAppointmentData(int[] departmentIds, Period period, AppointmentFormatSettings formatSettings, string emailDomain)
        {
            Console.WriteLine($"GetDepartmentAppointmentData: departments {string.Join(", ", departmentIds)}, {period.Start:d} - {period.End:d}");
            var appointments = new Dictionary<PersonData, List<AppointmentData>>();
            foreach (var person in Data.Elements("Person").Where(p => departmentIds.Contains((int)p.Attribute("DepartmentId"))))
            {
                var email = (string)person.Attribute("Email");
                var personData = new PersonData
                {
                    FirstName = (string)person.Attribute("FirstName"),
                    LastName = (string)person.Attribute("LastName"),
                    EmailAddress = string.IsNullOrEmpty(email) ? null : email + "@" + emailDomain
                };
                appointments[personData] = person.Elements("Appointment").Select(a =>
                {
                    var start = DateTime.Today.AddDays((int)a.Attribute("Day")) + TimeSpan.Parse((string)a.Attribute("Start"));
                    var end = start.AddHours((double)a.Attribute("Hours"));
                    var text = (string)a.Attribute("Text");
                    return new AppointmentData
                    {
                        Id = (int)a.Attribute("Id"),
                        Start = start,
                        End = end,
                        Subject = string.Format(formatSettings.SubjectFormat, text, personData.FirstName, personData.LastName, start, end),
                        Body = string.Format(formatSettings.BodyFormat, text, personData.FirstName, personData.LastName, start, end),
                        IsAllDay = (bool?)a.Attribute("AllDay") ?? false
                    };
                }).Where(a => a.Start < period.End && a.End > period.Start).ToList();
            }
            return new DepartmentAppointmentData { Appointments = appointments };
        }
    }
}
