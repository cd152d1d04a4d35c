// Stand-in for Topshelf's HostConfigurator.OnException, which Topshelf 3.1.4 (the only version served)
// lacks; compiled into the agent. It hands the exceptions that the running service does not catch to
// the given action.
using System;
using Topshelf.HostConfigurators;

namespace Topshelf
{
    public static class HostConfiguratorExtensions
    {
        public static HostConfigurator OnException(this HostConfigurator configurator, Action<Exception> callback)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => callback(e.ExceptionObject as Exception);
            return configurator;
        }
    }
}
