// Stand-in for the calendar folders of the Exchange Web Services client API
// (Microsoft.Exchange.WebServices.Data); folders live in the in-memory store of this process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName
    {
        Calendar
    }

    public class Mailbox
    {
        public Mailbox(string address)
        {
            Address = address;
        }

        public string Address { get; }
    }

    public class FolderId
    {
        internal FolderId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
            : this(mailbox.Address.ToLowerInvariant() + "/" + folderName)
        { }

        public string UniqueId { get; }

        public override string ToString() => UniqueId;
    }

    public class FolderView
    {
        public FolderView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; }
    }

    public class FindItemsResults<T> : List<T>
    {
        public FindItemsResults(IEnumerable<T> items) : base(items) { }

        public int TotalCount => Count;

        public override string ToString() => $"{Count} found";
    }

    public class CalendarFolder
    {
        private static readonly List<CalendarFolder> Folders = new List<CalendarFolder>();

        private readonly ExchangeService m_service;
        private FolderId m_parentId;

        public CalendarFolder(ExchangeService service)
        {
            m_service = service;
        }

        public FolderId Id { get; private set; }

        public string DisplayName { get; set; }

        // Binds a mailbox's calendar; a mailbox is created with its calendar on first use.
        public static CalendarFolder Bind(ExchangeService service, FolderId id)
        {
            // Exchange, by contrast, fails a bind to a mailbox that does not exist instead of
            // creating it.
            return service.Call($"GetFolder {id}", () =>
            {
                var folder = Folders.FirstOrDefault(f => f.Id.UniqueId == id.UniqueId);
                if (folder == null)
                    Folders.Add(folder = new CalendarFolder(null) { Id = id, DisplayName = "Calendar" });
                return folder.CopyFor(service);
            });
        }

        public FindItemsResults<CalendarFolder> FindFolders(FolderView view)
        {
            return m_service.Call($"FindFolder {Id}", () => new FindItemsResults<CalendarFolder>(
                Folders.Where(f => f.m_parentId?.UniqueId == Id.UniqueId).Take(view.PageSize).Select(f => f.CopyFor(m_service))));
        }

        /// <summary>
        /// Any number of folders with the same display name may share a parent here, whereas
        /// Exchange refuses a second one with ErrorFolderExists.
        /// </summary>
        public void Save(FolderId parentFolderId)
        {
            m_service.Call($"CreateFolder {DisplayName} in {parentFolderId}", () =>
            {
                m_parentId = parentFolderId;
                Id = new FolderId(parentFolderId.UniqueId + "/" + Guid.NewGuid().ToString("N"));
                Folders.Add(CopyFor(null));
                return Id;
            });
        }

        public FindItemsResults<Appointment> FindAppointments(CalendarView view)
        {
            return m_service.Call($"FindItem {Id} {view.StartDate:g} - {view.EndDate:g}",
                () => new FindItemsResults<Appointment>(Appointment.Find(m_service, Id, view)));
        }

        private CalendarFolder CopyFor(ExchangeService service)
        {
            return new CalendarFolder(service) { Id = Id, DisplayName = DisplayName, m_parentId = m_parentId };
        }

        public override string ToString() => DisplayName;
    }
}
