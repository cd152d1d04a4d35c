// Stand-in for the appointments and extended properties of the Exchange Web Services client API
// (Microsoft.Exchange.WebServices.Data); appointments live in the in-memory store of this process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum MapiPropertyType
    {
        String,
        Integer
    }

    public enum BasePropertySet
    {
        FirstClassProperties
    }

    public enum DeleteMode
    {
        HardDelete
    }

    public enum ConflictResolutionMode
    {
        AlwaysOverwrite
    }

    public enum SendInvitationsMode
    {
        SendToNone
    }

    public enum SendInvitationsOrCancellationsMode
    {
        SendToNone
    }

    public class ExtendedPropertyDefinition
    {
        public ExtendedPropertyDefinition(Guid propertySetId, string name, MapiPropertyType mapiType)
        {
            Id = "{" + propertySetId + "}/" + name;
            MapiType = mapiType;
        }

        public string Id { get; }

        public MapiPropertyType MapiType { get; }
    }

    public class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition propertyDefinition, object value)
        {
            PropertyDefinition = propertyDefinition;
            Value = value;
        }

        public ExtendedPropertyDefinition PropertyDefinition { get; }

        public object Value { get; }
    }

    public class PropertySet
    {
        public PropertySet(BasePropertySet basePropertySet, params ExtendedPropertyDefinition[] additionalProperties)
        {
            AdditionalProperties = additionalProperties;
        }

        public ExtendedPropertyDefinition[] AdditionalProperties { get; }
    }

    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        public DateTime StartDate { get; }

        public DateTime EndDate { get; }

        public PropertySet PropertySet { get; set; }
    }

    public class Appointment
    {
        private static readonly List<Appointment> Appointments = new List<Appointment>();

        private readonly ExchangeService m_service;
        private string m_id;
        private FolderId m_folderId;

        public Appointment(ExchangeService service)
        {
            m_service = service;
        }

        public DateTime Start { get; set; }

        public TimeZoneInfo StartTimeZone { get; set; }

        public DateTime End { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public bool IsAllDayEvent { get; set; }

        public bool IsReminderSet { get; set; }

        public List<ExtendedProperty> ExtendedProperties { get; private set; } = new List<ExtendedProperty>();

        // Keeps the value in the property's MAPI type.
        public void SetExtendedProperty(ExtendedPropertyDefinition propertyDefinition, object value)
        {
            ExtendedProperties.RemoveAll(p => p.PropertyDefinition.Id == propertyDefinition.Id);
            var type = propertyDefinition.MapiType == MapiPropertyType.String ? typeof(string) : typeof(int);
            ExtendedProperties.Add(new ExtendedProperty(propertyDefinition, Convert.ChangeType(value, type, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Each Save here stores a further copy under a new id, even for an appointment already
        /// saved, whereas the EWS API throws on Save for an item that already has an id and expects
        /// Update instead.
        /// </summary>
        public void Save(FolderId parentFolderId, SendInvitationsMode sendInvitationsMode)
        {
            m_service.Call($"CreateItem {Subject} in {parentFolderId}", () =>
            {
                m_id = Guid.NewGuid().ToString("N");
                m_folderId = parentFolderId;
                Appointments.Add(Copy(null, ExtendedProperties));
                return m_id;
            });
        }

        // Writes this appointment's fields over the stored one; extended properties that were not
        // loaded keep their stored values.
        public void Update(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode sendInvitationsOrCancellationsMode)
        {
            m_service.Call($"UpdateItem {m_id} {Subject}", () =>
            {
                var index = Appointments.FindIndex(a => a.m_id == m_id);
                var stored = Appointments[index];
                var properties = stored.ExtendedProperties.Where(s => ExtendedProperties.All(p => p.PropertyDefinition.Id != s.PropertyDefinition.Id));
                Appointments[index] = Copy(null, ExtendedProperties.Concat(properties));
                return m_id;
            });
        }

        public void Delete(DeleteMode deleteMode)
        {
            // Deleting an appointment that was never saved removes nothing and raises no error
            // here, whereas the EWS API throws for an item without an id.
            m_service.Call($"DeleteItem {m_id} {Subject}", () => Appointments.RemoveAll(a => a.m_id == m_id));
        }

        // The appointments of a folder that overlap the view, with only the extended properties it asks for.
        internal static IEnumerable<Appointment> Find(ExchangeService service, FolderId folderId, CalendarView view)
        {
            var requested = view.PropertySet?.AdditionalProperties ?? new ExtendedPropertyDefinition[0];
            // Found appointments carry their Body here, whereas an EWS FindItem result carries no
            // body until the item is loaded.
            return Appointments
                .Where(a => a.m_folderId.UniqueId == folderId.UniqueId && a.Start < view.EndDate && a.End > view.StartDate)
                .Select(a => a.Copy(service, a.ExtendedProperties.Where(p => requested.Any(r => r.Id == p.PropertyDefinition.Id))))
                .ToList();
        }

        private Appointment Copy(ExchangeService service, IEnumerable<ExtendedProperty> extendedProperties)
        {
            return new Appointment(service)
            {
                m_id = m_id, m_folderId = m_folderId, Start = Start, StartTimeZone = StartTimeZone, End = End, Subject = Subject,
                Body = Body, IsAllDayEvent = IsAllDayEvent, IsReminderSet = IsReminderSet, ExtendedProperties = extendedProperties.ToList()
            };
        }

        public override string ToString() => Subject;
    }
}
