/*
 * Builds an ExchangeService from stored connection data, using its URL and a NetworkCredential
 * made of user name, password and domain; a relative or malformed URL throws UriFormatException.
 */
using System;
using System.Net;
using Microsoft.Exchange.WebServices.Data;

namespace Jalbeno.Framework.ExchangeWebService.Authentication
{
	public class ExchangeConnectionData
	{
		public string ServiceUrl { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public string Domain { get; set; }
	}

	public static class Service
	{
		public static ExchangeService ConnectToService(ExchangeConnectionData connectionData)
		{
			return new ExchangeService
			{
				Url = new Uri(connectionData.ServiceUrl),
				Credentials = new NetworkCredential(connectionData.UserName, connectionData.Password, connectionData.Domain)
			};
		}
	}
}
