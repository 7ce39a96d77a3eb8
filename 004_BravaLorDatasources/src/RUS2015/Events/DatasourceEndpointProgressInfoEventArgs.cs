using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    /// <summary>
    /// Progress of the endpoint being read; TotalRecords is null when the total is not known.
    /// </summary>
    public class DatasourceEndpointProgressInfoEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public int? TotalRecords { get; set; }
    }
}
