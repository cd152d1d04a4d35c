/*
 * Creates WCF proxy wrappers for service interfaces hosted under one base address, with each
 * endpoint path taken from the interface name unless one is given. The message encoding comes from
 * a caller argument, else from a value fetched once from the system service, else Mtom. A given
 * token adds a JWT header behavior to the endpoint.
 */
using System;
using System.ServiceModel;
using Common.Logging;
using Jalbeno.Framework.Authentication;
using Jalbeno.Framework.ServiceProxy;
using Jalbeno.WCF.SystemService.Contracts.DataContracts;
using Jalbeno.WCF.SystemService.Contracts.ServiceContracts;

namespace Jalbeno.JobAgent.Common
{
    public class ServiceProxyWrapperFactory
    {
        private readonly string m_serviceLocation;
        private WSMessageEncoding? m_wcfMessageEncoding;
        private readonly object m_wcfMessageEncodingLock;
        private readonly ILog m_logger;
        private readonly JalbenoDataServiceOptions m_options;

        public ServiceProxyWrapperFactory(string serviceLocation)
        {
            m_serviceLocation = serviceLocation;
            m_wcfMessageEncodingLock = new object();
            m_logger = LogManager.GetLogger<ServiceProxyWrapperFactory>();
            m_options = new JalbenoDataServiceOptions();
        }
        
        /// <summary>
        /// Double-checked locking runs the lookup at most once while it succeeds; if it fails the
        /// field stays null, so later reads retry it.
        /// </summary>
        private WSMessageEncoding? WcfMessageEncoding
        {
            get
            {
                if (m_wcfMessageEncoding == null)
                {
                    lock (m_wcfMessageEncodingLock)
                    {
                        if (m_wcfMessageEncoding == null)
                        {
                            InitializeWcfMessageEncoding();
                        }
                    }
                }
                return m_wcfMessageEncoding;
            }
        }
        
        public IServiceProxyWrapper<TServiceInterface> GetServiceProxyWrapper<TServiceInterface>(string path = null, string token = null, WSMessageEncoding? messageEncoding = null)
            where TServiceInterface : class
        {
            if (!typeof(TServiceInterface).IsInterface)
            {
                throw new ArgumentException(
                    $"{typeof(TServiceInterface).Name} is not an interface.");
            }

            if (string.IsNullOrEmpty(path))
            {
                // Drops the first character of the interface name, e.g. ISystemService becomes
                // "SystemService.svc".
                path = typeof(TServiceInterface).Name.Substring(1) + ".svc";
            }

            var uriBuilder = new UriBuilder(m_serviceLocation);
            // Adds a leading slash; assigning Path replaces any path already in the service
            // location.
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }
            uriBuilder.Path = path;
            var uri = uriBuilder.Uri;

            // An explicit argument skips the lazy lookup; a failed lookup (null) falls through to
            // Mtom.
            var proxyWrapper = ServiceProxyFactory.Create<TServiceInterface>(uri, TimeSpan.FromMinutes(30),
                messageEncoding ?? WcfMessageEncoding ?? WSMessageEncoding.Mtom);

            if (!string.IsNullOrEmpty(token))
            {
                proxyWrapper.Configure(f =>
                {
                    f.Endpoint.Behaviors.Add(new JwtHeaderEndpointBehavior(m_options, token));
                });
            }
            
            return proxyWrapper;
        }

        private void InitializeWcfMessageEncoding()
        {
            m_logger.Info(m => m("Getting MessageEncoding from SystemService..."));
            try
            {
                // Passing Text explicitly keeps this call from reading WcfMessageEncoding, which
                // would re-enter this method while the field is still null.
                var response = GetServiceProxyWrapper<ISystemService>(messageEncoding: WSMessageEncoding.Text)
                    .Return(p => p.GetServiceInfo());
                // Any reported encoding other than Text maps to Mtom.
                m_wcfMessageEncoding = response.MessageEncoding == ServiceMessageEncoding.Text
                    ? WSMessageEncoding.Text
                    : WSMessageEncoding.Mtom;
                m_logger.Info(m => m("Using MessageEncoding {0}.", m_wcfMessageEncoding));
            }
            catch (Exception ex)
            {
                // The exception is only logged, so the field stays null and callers fall back to
                // Mtom.
                m_logger.Error(m => m("Error connecting to SystemService to get MessageEncoding."), ex);
            }
        }
    }
}
