/*
 * Event data delivering new hash records, each pairing a hash with its data, for a tenant.
 */
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Utilities;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceNewHashRecordsEventArgs : DatasourceHashEventArgs
    {
        public IEnumerable<HashRecord> Records { get; set; }
    }
}
