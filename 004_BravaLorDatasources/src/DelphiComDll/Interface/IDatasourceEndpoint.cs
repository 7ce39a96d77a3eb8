using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.DelphiComDll.Support;

namespace BravaLor.Datasources.DelphiComDll.Interface
{
    /// <summary>
    /// A Datasource is a container for an IPC Datasource Data Endpoint. API's generally have two endpoints for the
    /// outside world to query for items that have changed since the last harvesting. But they also have an endpoint to
    /// fetch the whole numberbase, generally referred to as the  Replication Endpoint. CTI Datasource has it's own
    /// implementation of the replication end point.
    /// the Complete Numberbase Endpoint from a Handler point of view. 
    /// </summary>
    public interface IDatasourceEndpoint
    {
        /// <summary>
        /// Controls how much logging the endpoint produces, from Off to Trace.
        /// </summary>
        LogLevel LogLevel { get; set; }

        /// <summary>
        /// Returns whether the container has more data after we've called GetNextNumberReplicationData()
        /// </summary>
        bool HasNext { get; }

        /// <summary>
        /// Returns the next part of data in the datasource from the container.
        /// There may be more data in the container even if we get 0 records back,
        /// since we weed out records we don't want to return to our users.
        /// </summary>
        IEnumerable<NumberReplicationDataRecord> GetNextNumberReplicationData(int Portion);

        /// <summary>
        /// Returns the next part of data in the datasource from the container.
        /// There may be more data in the container even if we get 0 records back,
        /// since we weed out records we don't want to return to our users.
        /// </summary>
        IEnumerable<string> GetNextJsonReplicationData(int Portion);

        /// <summary>
        /// Tests the connectivity and perform a configurational test.
        /// </summary>
        /// <returns>null if no problems - otherwise a HTTP status code</returns>
        int? Test();
    }
}
