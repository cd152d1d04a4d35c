using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using Jalbeno.JobAgent.SchedulerService.Contracts.DataContracts;

namespace Jalbeno.JobAgent.SchedulerService.Contracts.DataContracts
{
    [DataContract]
    public class AgentJobInfo
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string SettingsType { get; set; }
    }
}

namespace Jalbeno.JobAgent.SchedulerService.Contracts.ServiceContracts
{
    [ServiceContract]
    public interface ISchedulerService
    {
        /// <summary>Lists the registered agent jobs, named in the given culture.</summary>
        [OperationContract]
        List<AgentJobInfo> GetAgentJobs(string cultureName);

        /// <summary>Schedules an agent job under a job name, replacing one already scheduled under it.</summary>
        [OperationContract]
        void ScheduleAgentJob(string agentJobId, string jobName, string cronExpression, string settingsXml, Dictionary<string, string> dataMap);
    }
}
