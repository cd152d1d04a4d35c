/*
 * Lets a client ask a service which message encoding it speaks, Text or MTOM, through
 * GetServiceInfo; EnumMember makes both enum values serialisable.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using Jalbeno.WCF.SystemService.Contracts.DataContracts;

namespace Jalbeno.WCF.SystemService.Contracts.DataContracts
{
    [DataContract]
    public enum ServiceMessageEncoding
    {
        [EnumMember] Text,
        [EnumMember] Mtom
    }

    [DataContract]
    public class ServiceInfo
    {
        [DataMember]
        public ServiceMessageEncoding MessageEncoding { get; set; }
    }
}

namespace Jalbeno.WCF.SystemService.Contracts.ServiceContracts
{
    [ServiceContract]
    public interface ISystemService
    {
        [OperationContract]
        ServiceInfo GetServiceInfo();
    }
}
