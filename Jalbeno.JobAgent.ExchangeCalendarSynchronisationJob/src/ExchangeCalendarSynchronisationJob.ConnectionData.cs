/*
 * Reads the Exchange connection details from a run's data map under four fixed keys; a missing key
 * throws KeyNotFoundException and a value that is not a string throws InvalidCastException.
 */
using System.Collections.Generic;
using Jalbeno.Framework.ExchangeWebService.Authentication;

namespace Jalbeno.JobAgent.ExchangeCalendarSynchronisationJob
{
	public partial class ExchangeCalendarSynchronisationJob
	{
		private static ExchangeConnectionData GetExchangeConnectionData(IDictionary<string, object> dataMap)
		{
			return new ExchangeConnectionData
			{
				ServiceUrl = (string)dataMap["ExchangeServiceUrl"],
				UserName = (string)dataMap["ExchangeUserName"],
				Password = (string)dataMap["ExchangePassword"],
				Domain = (string)dataMap["ExchangeDomain"]
			};
		}
	}
}
