namespace Jalbeno.JobAgent.ExchangeCalendarSynchronisationJob.Settings
{
	public class ExchangeCalendarSynchronisationJobSettings
	{
		public string EmailDomain { get; set; }

		public string BodyFormat { get; set; }

		public string SubjectFormat { get; set; }

		/// <summary>Name of the calendar subfolder; empty means the default calendar.</summary>
		public string CalendarName { get; set; }

		/// <summary>First day of the range, in days from today.</summary>
		public int SynchronisationRangeStart { get; set; }

		/// <summary>Length of the range in days.</summary>
		public int SynchronisationRangeLength { get; set; }

		public int[] DepartmentIds { get; set; }
	}
}
