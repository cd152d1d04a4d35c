/*
 * Declares the WCF contracts for reading a department's appointments. GetDepartmentAppointmentData
 * takes department ids, a Period, subject and body format strings and an email domain, and returns
 * each person's appointments keyed by PersonData. DataContract and DataMember mark the classes and
 * properties that DataContractSerializer carries, and Period lives in a shared contracts
 * namespace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using Jalbeno.WCF.AppointmentService.Contracts.DataContracts;
using Jalbeno.WCF.Common.Contracts.DataContracts;

namespace Jalbeno.WCF.Common.Contracts.DataContracts
{
    [DataContract]
    public class Period
    {
        [DataMember] public DateTime Start { get; set; }
        [DataMember] public DateTime End { get; set; }
    }
}

namespace Jalbeno.WCF.AppointmentService.Contracts.DataContracts
{
    [DataContract]
    public class AppointmentFormatSettings
    {
        [DataMember] public string BodyFormat { get; set; }
        [DataMember] public string SubjectFormat { get; set; }
    }

    [DataContract]
    public class PersonData
    {
        [DataMember] public string EmailAddress { get; set; }
        [DataMember] public string FirstName { get; set; }
        [DataMember] public string LastName { get; set; }
    }

    [DataContract]
    public class AppointmentData
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public DateTime Start { get; set; }
        [DataMember] public DateTime End { get; set; }
        [DataMember] public string Subject { get; set; }
        [DataMember] public string Body { get; set; }
        [DataMember] public bool IsAllDay { get; set; }
    }

    [DataContract]
    public class DepartmentAppointmentData
    {
        /// <summary>
        /// PersonData does not override Equals or GetHashCode, so the keys compare by reference:
        /// two PersonData objects with the same name and address become two separate entries.
        /// </summary>
        [DataMember] public Dictionary<PersonData, List<AppointmentData>> Appointments { get; set; }
    }
}

namespace Jalbeno.WCF.AppointmentService.Contracts.ServiceContracts
{
    [ServiceContract]
    public interface IAppointmentService
    {
        [OperationContract]
        DepartmentAppointmentData GetDepartmentAppointmentData(int[] departmentIds, Period period, AppointmentFormatSettings formatSettings, string emailDomain);
    }
}
