/*
 * Log event data with a level and a message, without the integration and reference identifiers.
 */
using System;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceLogEventArgs : EventArgs
    {
        public DatasourceLogLevel Level { get; set; }
        public string Message { get; set; }
    }
}
