using System.ServiceModel;

namespace Jalbeno.WCF.JobService.Contracts.ServiceContracts
{
    [ServiceContract]
    public interface IJobService
    {
        /// <summary>Schedules all of the back end's jobs again on the agent.</summary>
        [OperationContract]
        void RescheduleJobs();
    }
}
