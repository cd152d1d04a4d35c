/*
 * Contracts between the scheduler and agent jobs. A job gives an id, a settings type name, a name
 * and description per culture and whether its runs may overlap. IConfigurable takes a
 * configuration, and Execute reads the data map from its context.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Jalbeno.JobAgent.Jobs
{
    public interface IAgentJob
    {
        string Id { get; }
        string SettingsType { get; }
        bool DisallowConcurrentExecution { get; }
        string GetName(CultureInfo cultureInfo);
        string GetDescription(CultureInfo cultureInfo);
        void Execute(IAgentJobExecutionContext executionContext);
    }

    public interface IConfigurable<in T>
    {
        void Configure(T configuration);
    }

    public interface IAgentJobExecutionContext
    {
        /// <summary>The job's data map; its values are strings.</summary>
        IDictionary<string, object> DataMap { get; }
    }
}
