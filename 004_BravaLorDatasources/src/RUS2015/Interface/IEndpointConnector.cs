/*
 * Contract for reading several endpoints in turn: list them with Endpoints, select one with
 * InitializeEndpoint, then call ReadNextDataFromEndpoint until IsFinishedReadingEndpoint is true,
 * while OnLog and OnProgressInfo report along the way.
 */
namespace BravaLor.Datasources.RUS2015.Interface
{
    using BravaLor.Datasources.RUS2015.Events;
    using BravaLor.Datasources.RUS2015.Support;
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    public interface IEndpointConnector
    {

        event EventHandler<DatasourceLogEventArgs> OnLog;

        event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnProgressInfo;

        IEnumerable<object> Endpoints();
        void InitializeEndpoint(object Endpoint);
        IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion);

        bool IsFinishedReadingEndpoint();
    }
}
