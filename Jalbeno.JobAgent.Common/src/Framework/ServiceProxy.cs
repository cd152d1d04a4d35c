/*
 * Creates WCF clients for a contract T over BasicHttpBinding. Create uses one timeout for opening,
 * sending, receiving and closing, accepts messages up to int.MaxValue bytes and wraps a single
 * ChannelFactory. Configure hands that factory to the caller; because the factory opens on its
 * first CreateChannel, changes belong before the first Use or Return. Each Use or Return then runs
 * on a channel of its own.
 */
using System;
using System.ServiceModel;

namespace Jalbeno.Framework.ServiceProxy
{
    public interface IServiceProxyWrapper<T> where T : class
    {
        void Configure(Action<ChannelFactory<T>> configure);
        void Use(Action<T> action);
        TResult Return<TResult>(Func<T, TResult> func);
    }

    public static class ServiceProxyFactory
    {
        public static IServiceProxyWrapper<T> Create<T>(Uri uri, TimeSpan timeout, WSMessageEncoding messageEncoding) where T : class
        {
            var binding = new BasicHttpBinding
            {
                MessageEncoding = messageEncoding,
                OpenTimeout = timeout,
                SendTimeout = timeout,
                ReceiveTimeout = timeout,
                CloseTimeout = timeout,
                MaxReceivedMessageSize = int.MaxValue
            };
            return new ServiceProxyWrapper<T>(new ChannelFactory<T>(binding, new EndpointAddress(uri)));
        }

        private class ServiceProxyWrapper<T> : IServiceProxyWrapper<T> where T : class
        {
            private readonly ChannelFactory<T> m_channelFactory;

            public ServiceProxyWrapper(ChannelFactory<T> channelFactory)
            {
                m_channelFactory = channelFactory;
            }

            public void Configure(Action<ChannelFactory<T>> configure)
            {
                configure(m_channelFactory);
            }

            public void Use(Action<T> action)
            {
                // Use goes through Return with a null result, so both share the same close and
                // abort handling.
                Return<object>(s => { action(s); return null; });
            }

            // Each call opens its own channel and closes it; a failed call aborts the channel and
            // the exception reaches the caller.
            public TResult Return<TResult>(Func<T, TResult> func)
            {
                var channel = (IClientChannel)m_channelFactory.CreateChannel();
                try
                {
                    var result = func((T)channel);
                    // A Close that throws also lands in the catch, so the result is returned only
                    // after a clean close.
                    channel.Close();
                    return result;
                }
                catch
                {
                    channel.Abort();
                    throw;
                }
            }
        }
    }
}
