/*
 * Copies appointments from a remote appointment service into Exchange calendars, one mailbox per
 * person. Execute reads the service address and run options from the execution data map and the
 * rest from the settings passed earlier to Configure. It fetches appointments for a date window
 * and a set of departments, then connects to Exchange and impersonates each person in turn. In the
 * chosen calendar folder, every item that carries the id extended property is treated as owned by
 * the job: items whose id is gone from the fetched data are deleted, matching ones are
 * overwritten, and fetched appointments left over are created.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using Common.Logging;
using Microsoft.Exchange.WebServices.Data;
using Jalbeno.Framework.ExchangeWebService.Authentication;
using Jalbeno.Framework.Extensions;
using Jalbeno.Framework.ServiceProxy;
using Jalbeno.JobAgent.Common;
using Jalbeno.JobAgent.ExchangeCalendarSynchronisationJob.Properties;
using Jalbeno.JobAgent.ExchangeCalendarSynchronisationJob.Settings;
using Jalbeno.JobAgent.Jobs;
using Jalbeno.WCF.AppointmentService.Contracts.DataContracts;
using Jalbeno.WCF.AppointmentService.Contracts.ServiceContracts;

namespace Jalbeno.JobAgent.ExchangeCalendarSynchronisationJob
{
	public partial class ExchangeCalendarSynchronisationJob : IAgentJob, IConfigurable<object>
	{
		private readonly ILog m_logger = LogManager.GetLogger(typeof(ExchangeCalendarSynchronisationJob));

		/// <summary>
		/// Together with the property name below, this set id identifies the string property
		/// stamped on each created appointment; calendar items without it are never updated or
		/// deleted by the sync.
		/// </summary>
		private static readonly Guid JalbenoIdPropertySetId = new Guid("{FD1C0F9F-9B12-42A6-8591-3A98241CC4FD}");
		private static readonly ExtendedPropertyDefinition JalbenoIdExtendedPropertyDefinition = new ExtendedPropertyDefinition(JalbenoIdPropertySetId, "JalbenoId", MapiPropertyType.String);

		/// <summary>
		/// Null until Configure runs; Execute reads it right after the address check, so calling
		/// Execute first throws a NullReferenceException.
		/// </summary>
		private ExchangeCalendarSynchronisationJobSettings m_jobConfiguration;

		#region IAgentJob
		public string Id { get { return "jalbeno.agentjobs.exchangesynchronisation"; } }

		public string SettingsType { get { return "Jalbeno.JobAgent.ExchangeCalendarSynchronisationJob.Settings.ExchangeCalendarSynchronisationJobSettings, ZenbeTec.ExchangeCalendarSynchronisationJob.Settings"; } }

		public bool DisallowConcurrentExecution { get { return true; } }

		public string GetName(CultureInfo cultureInfo)
		{
			return Resources.ResourceManager.GetString("ExchangeCalendarSynchronisationJob_Name", cultureInfo);
		}

		public string GetDescription(CultureInfo cultureInfo)
		{
			return Resources.ResourceManager.GetString("ExchangeCalendarSynchronisationJob_Description", cultureInfo);
		}

		public void Execute(IAgentJobExecutionContext executionContext)
		{
			// ======================================================================
			// Get Appointments from AppointmentService
			// ----------------------------------------------------------------------
			var appointmentServiceAddress = (string)executionContext.DataMap["AppointmentServiceAddress"];
			// A missing address ends the run with only a warning, before the settings or Exchange
			// are touched.
			if (string.IsNullOrEmpty(appointmentServiceAddress))
			{
				m_logger.Warn("AppointmentServiceAddress not configured.");
				return;
			}

			m_logger.Info($"Connecting to AppointmentService at {appointmentServiceAddress} ...");
			var appointmentService = new ServiceProxyWrapperFactory(appointmentServiceAddress).GetServiceProxyWrapper<IAppointmentService>("AppointmentService.svc");

			var emailDomain = m_jobConfiguration.EmailDomain;
			var formatSettings = new AppointmentFormatSettings { BodyFormat = m_jobConfiguration.BodyFormat, SubjectFormat = m_jobConfiguration.SubjectFormat };
			var period = new Jalbeno.WCF.Common.Contracts.DataContracts.Period();

			// With today as day 0, a range start of -2 and a length of 5 give a start at midnight
			// of day -2 and an end at midnight of day 2.
			period.Start = DateTime.Today.AddDays(m_jobConfiguration.SynchronisationRangeStart);
			period.End = period.Start.AddDays(m_jobConfiguration.SynchronisationRangeLength - 1);

			int[] departmentIds;
			// A run-time list overrides the configured department ids, for example "3,7" becomes
			// [3, 7]; a non-numeric entry makes int.Parse throw, and that exception leaves Execute
			// because it is outside the per-person try.
			var departmentsIdsString = (string)executionContext.DataMap.GetOrDefault("RunSettings.DepartmentIds", null);
			if (!string.IsNullOrEmpty(departmentsIdsString))
				departmentIds = departmentsIdsString.Split(',').Select(int.Parse).ToArray();
			else
				departmentIds = m_jobConfiguration.DepartmentIds;

			m_logger.Info("Fetching GetDepartment Appointment Data ...");
			m_logger.Debug($"Period = {period.Start:d} - {period.End:d}");
			m_logger.Debug("Departments = " + string.Join(", ", departmentIds));

			var departmentAppointmentData = appointmentService.Return(s => s.GetDepartmentAppointmentData(departmentIds, period, formatSettings, emailDomain));

			// When there is nothing to copy, the method returns before connecting to Exchange, so
			// job-owned items already in calendars stay as they are.
			if (departmentAppointmentData.Appointments.Count == 0)
			{
				m_logger.Info("Department Appointment Data is empty.");
				return;
			}

			// ======================================================================
			// Setup Exchange
			// ----------------------------------------------------------------------
			m_logger.Info("Building Exchange Connection Data...");

			var exchangeConnectionData = GetExchangeConnectionData(executionContext.DataMap);

			m_logger.Info($"Connecting to Exchange Server at {exchangeConnectionData.ServiceUrl} ...");

			var exchangeService = Service.ConnectToService(exchangeConnectionData);

			// The callback is process-wide, so it governs certificate checks for every HTTPS
			// connection made through ServicePointManager in this process, not just Exchange.
			ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;

			m_logger.Info("Configuring Tracing ...");
			// bool.Parse accepts only "true" or "false" in any case; any other value throws before
			// any mailbox is processed.
			var exchangeTraceEnabled = bool.Parse((string)executionContext.DataMap["ExchangeTraceEnabled"]);
			m_logger.Debug($"ExchangeTraceEnabled = {exchangeTraceEnabled}");
			if (exchangeTraceEnabled)
			{
				exchangeService.TraceEnabled = true;
				// Enum.Parse also accepts a comma-separated list of flag names, which are combined
				// into one TraceFlags value.
				exchangeService.TraceFlags = (TraceFlags)Enum.Parse(typeof(TraceFlags), (string)executionContext.DataMap["ExchangeTraceFlags"]);
				m_logger.Debug($"ExchangeTraceFlags = {exchangeService.TraceFlags:G}");
			}

			foreach (var departmentAppointment in departmentAppointmentData.Appointments)
			{
				if (string.IsNullOrEmpty(departmentAppointment.Key.EmailAddress))
				{
					m_logger.Warn($"Skipping {departmentAppointment.Key.FirstName} {departmentAppointment.Key.LastName} because email address is missing.");
					continue;
				}

				// Each person gets their own try, so a failure in one mailbox is logged and the
				// loop moves on to the next person.
				try
				{
					var emailAddress = departmentAppointment.Key.EmailAddress;

					m_logger.Info($"Impersonate as {departmentAppointment.Key.FirstName} {departmentAppointment.Key.LastName} with email address {emailAddress} ...");

					// Impersonation is set on the shared service object and replaced on every
					// iteration, so every bind, find and save below runs as this person, including
					// new Appointment objects built on the same service.
					exchangeService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, emailAddress);

					var rootFolder = CalendarFolder.Bind(exchangeService, new FolderId(WellKnownFolderName.Calendar, new Mailbox(emailAddress)));
					CalendarFolder destinationFolder = null;

					if (string.IsNullOrEmpty(m_jobConfiguration.CalendarName))
					{
						m_logger.Info("No calendar name provided, using default calendar...");
						destinationFolder = rootFolder;
					}
					else
					{
						m_logger.Info($"Searching for calendar folder {m_jobConfiguration.CalendarName} ...");
						// Only the first 100 direct subfolders of the default calendar are
						// searched, with an exact case-sensitive name match, and the first match
						// wins.
						foreach (var folder in rootFolder.FindFolders(new FolderView(100)).OfType<CalendarFolder>())
						{
							if (folder.DisplayName == m_jobConfiguration.CalendarName)
							{
								destinationFolder = folder;
								break;
							}
						}
						// If no folder matches, a new calendar folder is created under the default
						// calendar, so later runs find it by name.
						if (destinationFolder == null)
						{
							m_logger.Info($"Creating folder {m_jobConfiguration.CalendarName} ...");
							destinationFolder = new CalendarFolder(exchangeService) { DisplayName = m_jobConfiguration.CalendarName };
							destinationFolder.Save(rootFolder.Id);
						}
					}

					// Keys are the ids as strings so they match the stamped property values; a
					// duplicate id throws here and the whole person is skipped through the catch.
					// Matched entries are removed below, so whatever remains afterwards must be
					// created.
					var appointmentDataDictionary = departmentAppointment.Value.ToDictionary(a => a.Id.ToString());

					// The id extended property has to be requested explicitly, otherwise the
					// lookup below would never find it and every item would be skipped.
					var appointmentsView = new CalendarView(period.Start, period.End) { PropertySet = new PropertySet(BasePropertySet.FirstClassProperties, JalbenoIdExtendedPropertyDefinition) };
					m_logger.Info($"Searching for appointments between {period.Start:d} and {period.End:d} ...");
					var appointments = destinationFolder.FindAppointments(appointmentsView);
					m_logger.Info($"{appointments.TotalCount} appointments found...");
					foreach (var appointmentOccurrence in appointments)
					{
						var jalbenoId = (string)appointmentOccurrence.ExtendedProperties.FirstOrDefault(ep => ep.PropertyDefinition.Id == JalbenoIdExtendedPropertyDefinition.Id)?.Value;
						if (string.IsNullOrEmpty(jalbenoId))
						{
							m_logger.Debug("Appointment has no JalbenoId and is skipped");
							continue;
						}
						m_logger.Debug($"JalbenoId = {jalbenoId}");
						if (!appointmentDataDictionary.ContainsKey(jalbenoId))
						{
							m_logger.Debug("Appointment is not found in the duties data and will be deleted");
							// HardDelete removes the item permanently rather than moving it to
							// Deleted Items.
							appointmentOccurrence.Delete(DeleteMode.HardDelete);
						}
						else
						{
							m_logger.Debug("Appointment is updating...");
							var appointmentData = appointmentDataDictionary[jalbenoId];
							UpdateAppointmentsData(appointmentOccurrence, appointmentData);
							// AlwaysOverwrite replaces any changes made on the server, and
							// SendToNone keeps attendees from being notified.
							appointmentOccurrence.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);
							appointmentDataDictionary.Remove(jalbenoId);
						}
					}
					m_logger.Info($"Adding {appointmentDataDictionary.Count} appointments ...");
					foreach (var appointmentData in appointmentDataDictionary.Values)
					{
						m_logger.Debug("Adding appointment...");
						var appointment = new Appointment(exchangeService);
						UpdateAppointmentsData(appointment, appointmentData);
						// The stamp is what lets the next run recognise this item as job-owned; it
						// is read back as a string and compared with Id.ToString().
						appointment.SetExtendedProperty(JalbenoIdExtendedPropertyDefinition, appointmentData.Id);
						appointment.Save(destinationFolder.Id, SendInvitationsMode.SendToNone);
					}
				}
				catch (Exception ex)
				{
					m_logger.Error($"Synchronizing appointments for {departmentAppointment.Key.EmailAddress} failed.", ex);
				}
			}
		}

		private static bool CertificateValidationCallBack(
				object sender,
				System.Security.Cryptography.X509Certificates.X509Certificate certificate,
				System.Security.Cryptography.X509Certificates.X509Chain chain,
				System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// If the certificate is a valid, signed certificate, return true.
			if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
			{
				return true;
			}

			// If the only errors are in the certificate chain, look at each error to determine the cause.
			if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
			{
				// A null chain or a null status array skips the loop and falls through to
				// acceptance.
				if (chain != null && chain.ChainStatus != null)
				{
					foreach (var t in chain.ChainStatus)
					{
						if (t.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
						{
							// If there are any errors in the certificate chain, the certificate is invalid,
							// so the method returns false.
							return false;
						}
					}
				}

				// When processing reaches this line, no element of the certificate chain has an error,
				// so return true. A self-signed Exchange certificate has to be trusted on this machine.
				return true;
			}

			// In all other cases, return false.
			return false;
		}

		/// <summary>
		/// Used by both the update path and the create path; it does not touch the id property, so
		/// the create path stamps that separately. Start is given the local machine time zone, and
		/// reminders are always switched off.
		/// </summary>
		private static void UpdateAppointmentsData(Appointment appointment, AppointmentData appointmentData)
		{
			appointment.Start = appointmentData.Start;
			appointment.StartTimeZone = System.TimeZoneInfo.Local;
			appointment.End = appointmentData.End;
			appointment.Subject = appointmentData.Subject;
			appointment.Body = appointmentData.Body;
			appointment.IsAllDayEvent = appointmentData.IsAllDay;
			appointment.IsReminderSet = false;
		}
		#endregion
		#region IConfigurable
		public void Configure(object configuration)
		{
			// A settings object of another type makes the cast throw an InvalidCastException; null
			// passes and leaves the field null.
			m_jobConfiguration = (ExchangeCalendarSynchronisationJobSettings)configuration;
		}
		#endregion
	}
}
