/*
 * Contract for a datasource that reports through events and answers data requests. Callers can
 * subscribe to status changes, progress, log lines, new or deleted hashes, and to separate events
 * for a cancelled, failed or completed replication. GetInfo takes a JSON request string and
 * returns an untyped object, GetData returns a result object, and Replicate and Cancel return
 * nothing, so replication outcomes are exposed here only as events.
 */
using System;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public interface IDatasource
    {
        event EventHandler<DatasourceStatusChangedEventArgs> OnDatasourceStatusChanged;
        event EventHandler<DatasourceProgressEventArgs> OnDatasourceProgress;
        event EventHandler<DatasourceLogEventArgs> OnDatasourceLog;
        event EventHandler<DatasourceNewHashRecordsEventArgs> OnDatasourceNewHashRecords;
        event EventHandler<DatasourceDeleteHashesEventArgs> OnDatasourceDeleteHashes;
        event EventHandler<DatasourceReplicationCancelledEventArgs> OnDatasourceReplicationCancelled;
        event EventHandler<DatasourceReplicationFailedEventArgs> OnDatasourceReplicationFailed;
        event EventHandler<DatasourceReplicationCompletedEventArgs> OnDatasourceReplicationCompleted;

        DatasourceLogLevel DatasourceLogLevel { get; set; }
        object GetInfo(string JsonDatasourceGetInfoRequest);
        DatasourceGetDataResult GetData(DatasourceGetDataRequest Request);
        void Replicate(DatasourceReplicateRequest Request);
        void Cancel();
    }
}
