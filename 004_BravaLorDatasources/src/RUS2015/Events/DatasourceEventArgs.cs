/*
 * Defines the datasource event payloads: every one carries an integration identifier and a
 * reference, and the subclasses add tenant, status, progress, failure or completion details.
 */
using System;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceEventArgs : EventArgs
    {
        public string IntegrationGuid {get;set;}
        public string Reference {get;set;}
    }

    public class DatasourceHashEventArgs : DatasourceEventArgs
    {
        public string TenantGuid { get; set; }
    }

    public class DatasourceProgressEventArgs : DatasourceEventArgs
    {
        public DatasourceStatus Status {get; set;}
        public string Info {get; set;}
        /// <summary>
        /// Progress and Target are nullable, so a progress event may carry status and info with
        /// neither count.
        /// </summary>
        public int? Progress {get; set;}
        public int? Target {get; set;}
    }

    public class DatasourceReplicationCancelledEventArgs : DatasourceEventArgs
    {
    }

    /// <summary>
    /// Adds nothing of its own and inherits the error, user message and help text from the failed
    /// base.
    /// </summary>
    public class DatasourceReplicationFailedEventArgs : DatasourceFailedEventArgs
    {
    }

    public class DatasourceReplicationCompletedEventArgs : DatasourceEventArgs
    {
        public int TotalCount { get; set; }
    }

    public class DatasourceStatusChangedEventArgs : DatasourceEventArgs
    {
        public DatasourceStatus Status { get; set; }
    }
}
