/*
 * Abstract base for endpoint connectors: subclasses supply the endpoint list and the reading
 * methods, and call fireEndpointConnectorProgressInfo to raise OnProgressInfo, which a datasource
 * subscribes to so it can track progress, with a trace log entry added at the trace level.
 */
namespace BravaLor.Datasources.RUS2015
{
    using BravaLor.Datasources.RUS2015.Events;
    using BravaLor.Datasources.RUS2015.Interface;
    using BravaLor.Datasources.RUS2015.Support;
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json.Linq;

    public abstract class EndpointConnectorBase : LogBase, IEndpointConnector
    {
        public event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnProgressInfo;

        public abstract IEnumerable<object> Endpoints();
        public abstract void InitializeEndpoint(object Endpoint);
        public abstract IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion);
        public abstract bool IsFinishedReadingEndpoint();

        /// <summary>
        /// The null-conditional invoke skips raising the event when nobody has subscribed, and the
        /// log text is only built once LogLevel reaches Trace.
        /// </summary>
        protected void fireEndpointConnectorProgressInfo (int progress, int? totalRecords = null)
        {
            OnProgressInfo?.Invoke(this, new DatasourceEndpointProgressInfoEventArgs()
            {
                Progress = progress,
                TotalRecords = totalRecords
            });

            if (LogLevel >= DatasourceLogLevel.Trace)
            {
                fireLog(DatasourceLogLevel.Trace, $"Fired Endpoint Progress:{progress}, TotalRecords:{totalRecords}");
            }

        }
    }
}
