/*
 * Adds an Authorization header to each outgoing WCF client request. When the object is added as an
 * endpoint behaviour, ApplyClientBehavior registers the same object as a message inspector, so
 * BeforeSendRequest runs before every message; the remaining members do nothing.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Jalbeno.Framework.Authentication
{
    public class JalbenoDataServiceOptions
    {
        public string AuthorizationScheme { get; set; } = "Bearer";
    }

    /// <summary>Sends the token with each request as an Authorization header.</summary>
    public class JwtHeaderEndpointBehavior : IEndpointBehavior, IClientMessageInspector
    {
        private readonly JalbenoDataServiceOptions m_options;
        private readonly string m_token;

        public JwtHeaderEndpointBehavior(JalbenoDataServiceOptions options, string token)
        {
            m_options = options;
            m_token = token;
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
        }

        public object BeforeSendRequest(ref Message request, System.ServiceModel.IClientChannel channel)
        {
            object property;
            // An HTTP property already on the message is reused, so headers set elsewhere survive;
            // without one a new property is added, because the HTTP transport takes its headers
            // from it.
            if (!request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out property))
            {
                property = new HttpRequestMessageProperty();
                request.Properties.Add(HttpRequestMessageProperty.Name, property);
            }
            ((HttpRequestMessageProperty)property).Headers["Authorization"] = m_options.AuthorizationScheme + " " + m_token;
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState) { }
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }
}
