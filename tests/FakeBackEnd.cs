/*
 * One object serves three WCF contracts on local HTTP endpoints and records what each call brings,
 * so tests can assert on it afterwards. Its constructor opens the hosts and Dispose closes them,
 * so a using block brackets the time the back end is reachable. Test parallelization is off for
 * the assembly because every test shares this fixed port and the default scheduler.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Jalbeno.WCF.AppointmentService.Contracts.DataContracts;
using Jalbeno.WCF.AppointmentService.Contracts.ServiceContracts;
using Jalbeno.WCF.Common.Contracts.DataContracts;
using Jalbeno.WCF.JobService.Contracts.ServiceContracts;
using Jalbeno.WCF.SystemService.Contracts.DataContracts;
using Jalbeno.WCF.SystemService.Contracts.ServiceContracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalbeno.JobAgent.Tests
{
    // The back end's services at http://localhost:9999, counting and recording the calls.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class FakeBackEnd : IJobService, ISystemService, IAppointmentService, IDisposable
    {
        public const string Address = "http://localhost:9999";
        private readonly List<ServiceHost> m_hosts = new List<ServiceHost>();

        /// <summary>
        /// Plain fields written by the operations below and read by tests after the calls return.
        /// </summary>
        public int RescheduleCount, ServiceInfoCount, AppointmentCount;
        public string Authorization, EmailDomain;
        public int[] DepartmentIds;
        /// <summary>
        /// Returned as is by GetDepartmentAppointmentData, so tests fill it before running a job.
        /// </summary>
        public Dictionary<PersonData, List<AppointmentData>> Appointments = new Dictionary<PersonData, List<AppointmentData>>();

        public FakeBackEnd()
        {
            foreach (var contract in new[] { typeof(IJobService), typeof(ISystemService), typeof(IAppointmentService) })
            {
                // Passing the object itself to ServiceHost needs the single-instance mode set on
                // the class, so every endpoint shares these counters.
                var host = new ServiceHost(this, new Uri($"{Address}/{contract.Name.Substring(1)}.svc"));
                // Text encoding only, which is why a proxy built for Mtom is refused; the empty
                // relative address puts the endpoint at the base address.
                host.AddServiceEndpoint(contract, new BasicHttpBinding { MessageEncoding = WSMessageEncoding.Text }, "");
                host.Open();
                m_hosts.Add(host);
            }
        }

        public void RescheduleJobs()
        {
            // Reads the raw HTTP headers of the incoming request; Authorization stays null when
            // the caller sends no such header.
            var request = (HttpRequestMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpRequestMessageProperty.Name];
            Authorization = request.Headers["Authorization"];
            RescheduleCount++;
        }

        public ServiceInfo GetServiceInfo()
        {
            ServiceInfoCount++;
            // Reports Text, matching the binding above, so proxies built from this answer can
            // reach the services.
            return new ServiceInfo { MessageEncoding = ServiceMessageEncoding.Text };
        }

        public DepartmentAppointmentData GetDepartmentAppointmentData(int[] departmentIds, Period period, AppointmentFormatSettings formatSettings, string emailDomain)
        {
            AppointmentCount++;
            DepartmentIds = departmentIds;
            EmailDomain = emailDomain;
            return new DepartmentAppointmentData { Appointments = Appointments };
        }

        public void Dispose()
        {
            // Closing the hosts frees the port so the next test can open a new back end.
            m_hosts.ForEach(h => h.Close());
        }
    }
}
