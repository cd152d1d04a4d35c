// Stand-in for the Exchange Web Services client API (Microsoft.Exchange.WebServices.Data), which no
// package registry serves here. It holds only the members that the Exchange calendar synchronisation
// job calls, and keeps the mailboxes, their calendar folders and appointments in memory for the life
// of the process instead of talking to an Exchange server.
using System;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    [Flags]
    public enum TraceFlags
    {
        None = 0,
        EwsRequest = 1,
        EwsResponse = 2
    }

    public enum ConnectingIdType
    {
        SmtpAddress
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            IdType = idType;
            Id = id;
        }

        public ConnectingIdType IdType { get; }

        public string Id { get; }
    }

    public class ExchangeService
    {
        // The in-memory store of all mailboxes, shared by every service of the process.
        internal static readonly object Store = new object();

        public Uri Url { get; set; }

        public ICredentials Credentials { get; set; }

        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public bool TraceEnabled { get; set; }

        public TraceFlags TraceFlags { get; set; }

        // Runs one request against the store, writing it and its response to the console when
        // tracing is on for them.
        internal T Call<T>(string request, Func<T> func)
        {
            Trace(TraceFlags.EwsRequest, request);
            T response;
            lock (Store)
                response = func();
            Trace(TraceFlags.EwsResponse, request + " -> " + response);
            return response;
        }

        private void Trace(TraceFlags flag, string text)
        {
            if (TraceEnabled && (TraceFlags & flag) != 0)
                Console.WriteLine($"{flag} [{ImpersonatedUserId?.Id} at {Url}]: {text}");
        }
    }
}
