/*
 * Base of the datasource connectors: it runs a request through their template methods and turns
 * the outcome into events. GetData reads a bounded preview into memory. Replicate reads everything
 * portion by portion and compares SHA-1 hashes of the records with those the caller stored, so
 * that only new records are sent and records no longer seen are reported as deleted. A request's
 * integration, reference and tenant ids, the cancel flag and the last status are instance fields
 * set at the start of each request, so one instance runs one request at a time. Every event
 * carries those ids.
 */
namespace BravaLor.Datasources.RUS2015
{
    using BravaLor.Datasources.RUS2015.Events;
    using BravaLor.Datasources.RUS2015.Interface;
    using BravaLor.Datasources.RUS2015.Support;
    using BravaLor.Datasources.RUS2015.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Newtonsoft.Json;

    /// <summary>
    /// Base of every RUS2015 datasource. The public calls run the template methods that the
    /// connectors override: DatasourceInitialize, DatasourceAutoCreateFields,
    /// DatasourceGetTotalRecords, DatasourcePrepareForRead, DatasourceReadNextData (until
    /// FinishedReading) and DatasourceFinalize.
    /// </summary>
    public abstract class DatasourceBase : DatasourceLogBase, IDatasource
    {
        public event EventHandler<DatasourceStatusChangedEventArgs> OnDatasourceStatusChanged;
        public event EventHandler<DatasourceProgressEventArgs> OnDatasourceProgress;
        public event EventHandler<DatasourceNewHashRecordsEventArgs> OnDatasourceNewHashRecords;
        public event EventHandler<DatasourceDeleteHashesEventArgs> OnDatasourceDeleteHashes;
        public event EventHandler<DatasourceReplicationCancelledEventArgs> OnDatasourceReplicationCancelled;
        public event EventHandler<DatasourceReplicationFailedEventArgs> OnDatasourceReplicationFailed;
        public event EventHandler<DatasourceReplicationCompletedEventArgs> OnDatasourceReplicationCompleted;

        public event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;

        /// <summary>
        /// Volatile because Cancel may be called from another thread while the read loop polls this
        /// flag.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// The last status fired, copied into every progress event.
        /// </summary>
        private DatasourceStatus status = DatasourceStatus.Idle;
        private string integrationGuid;
        private string reference;
        private string tenantGuid;

        /// <summary>
        /// Set by DatasourceReadNextData once the last record has been handed out.
        /// </summary>
        protected bool FinishedReading { get; set; }

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);

        /// <summary>
        /// Reads and checks the settings and returns them normalised as JSON.
        /// </summary>
        protected virtual string DatasourceInitialize(string JsonDatasourceSettings)
        {
            return JsonDatasourceSettings;
        }

        /// <summary>
        /// Connectors that need to treat a full import differently override this overload. By
        /// default the flag is dropped.
        /// </summary>
        protected virtual string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings);
        }

        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();

        /// <summary>
        /// -1 when the total is not known.
        /// </summary>
        protected abstract int DatasourceGetTotalRecords();

        protected virtual void DatasourcePrepareForPreview(int PreviewSize)
        {
        }

        protected abstract void DatasourcePrepareForRead();

        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);

        protected abstract void DatasourceFinalize();

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            fireLog(DatasourceLogLevel.Debug, "GetInfo: " + JsonDatasourceGetInfoRequest);
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        public DatasourceGetDataResult GetData(DatasourceGetDataRequest Request)
        {
            startRequest(Request, null);
            try
            {
                fireStatus(DatasourceStatus.Initializing);
                var result = new DatasourceGetDataResult();
                // GetData passes FullImport as false. The settings the connector returns, possibly
                // normalised, go back to the caller.
                result.JsonDatasourceSettings = DatasourceInitialize(Request.JsonDatasourceSettings, false);
                result.JsonDatasourceFields = JsonConvert.SerializeObject(DatasourceAutoCreateFields());
                result.TotalRecords = DatasourceGetTotalRecords();

                fireStatus(DatasourceStatus.ReadData);
                var data = new List<object>();
                FinishedReading = false;
                DatasourcePrepareForRead();
                // Each read asks only for what is still missing. With Size 10 and a connector that
                // returns at most 4 records, the requests are 10, 6 and 2, and the loop stops at
                // 10 records. It also stops early on FinishedReading or on Cancel.
                while (data.Count < Request.Size && !FinishedReading && !cancelRequested)
                {
                    data.AddRange(DatasourceReadNextData(Request.Size - data.Count));
                }
                result.Data = data;
                // Reached only on success. An exception skips DatasourceFinalize here and reaches
                // the caller once the status is back to Idle.
                DatasourceFinalize();
                return result;
            }
            finally
            {
                fireStatus(DatasourceStatus.Idle);
            }
        }

        /// <summary>
        /// Reads every record and reports, portion by portion, the records whose hash the request
        /// does not hold; at the end the request's hashes not seen again, then exactly one of
        /// Completed, Failed or Cancelled.
        /// </summary>
        public void Replicate(DatasourceReplicateRequest Request)
        {
            startRequest(Request, Request.TenantGuid);
            // Null Hashes means that nothing is stored, so every record is new.
            var storedHashes = new HashSet<string>(Request.Hashes ?? Enumerable.Empty<string>());
            var seenHashes = new HashSet<string>();
            // Counts every record read, including repeats and records already stored, so it can
            // exceed the number of records sent.
            int totalCount = 0;
            Exception failure = null;
            bool finalized = false;
            try
            {
                fireStatus(DatasourceStatus.Initializing);
                DatasourceInitialize(Request.JsonDatasourceSettings, Request.FullImport);
                int total = DatasourceGetTotalRecords();
                // An unknown total, reported as negative, becomes a null target in the progress
                // events.
                int? target = total < 0 ? (int?)null : total;

                fireStatus(DatasourceStatus.ReadData);
                FinishedReading = false;
                DatasourcePrepareForRead();
                while (!FinishedReading && !cancelRequested)
                {
                    var newRecords = new List<HashRecord>();
                    foreach (var record in DatasourceReadNextData(Request.PortionSize))
                    {
                        totalCount++;
                        string hash = HashOf(record);
                        // A record repeated within this run is sent only the first time. A record
                        // whose hash the caller stored is not sent at all, but it still counts as
                        // seen.
                        if (seenHashes.Add(hash) && !storedHashes.Contains(hash))
                        {
                            newRecords.Add(new HashRecord() { Hash = hash, Data = record });
                        }
                    }
                    // Portions without new records raise no event, although progress is still
                    // reported for them.
                    if (newRecords.Count > 0)
                    {
                        OnDatasourceNewHashRecords?.Invoke(this, new DatasourceNewHashRecordsEventArgs() { IntegrationGuid = integrationGuid, Reference = reference, TenantGuid = tenantGuid, Records = newRecords });
                    }
                    fireProgressInfo("Reading data", totalCount, target);
                }
                // Set before DatasourceFinalize runs, so that a Finalize that throws is not called
                // a second time in the catch.
                finalized = true;
                DatasourceFinalize();
            }
            catch (Exception ex)
            {
                // Any exception in the try is kept, whether it comes from the connector or from an
                // event handler, and reported below instead of being thrown.
                failure = ex;
                if (!finalized)
                {
                    try { DatasourceFinalize(); }
                    catch (Exception fex) { fireLog(DatasourceLogLevel.Warning, "Finalize failed: " + fex.Message); }
                }
            }

            // Exactly one outcome is reported, and a failure takes precedence over a cancel. A
            // cancelled run reports no deletions, because not every record was seen.
            if (failure != null)
            {
                fireLog(DatasourceLogLevel.Error, "Replication failed: " + failure.Message);
                fireStatus(DatasourceStatus.Failed);
                OnDatasourceReplicationFailed?.Invoke(this, new DatasourceReplicationFailedEventArgs() { IntegrationGuid = integrationGuid, Reference = reference, Error = failure.ToString(), UserFriendlyMessage = failure.Message });
            }
            else if (cancelRequested)
            {
                fireStatus(DatasourceStatus.Cancelled);
                OnDatasourceReplicationCancelled?.Invoke(this, new DatasourceReplicationCancelledEventArgs() { IntegrationGuid = integrationGuid, Reference = reference });
            }
            else
            {
                // Example: the stored hashes are {a, b} and the run reads records hashing to a, c,
                // c. Then c is sent once, b is reported as deleted, and totalCount is 3.
                var deletedHashes = storedHashes.Where(h => !seenHashes.Contains(h)).ToList();
                if (deletedHashes.Count > 0)
                {
                    OnDatasourceDeleteHashes?.Invoke(this, new DatasourceDeleteHashesEventArgs() { IntegrationGuid = integrationGuid, Reference = reference, TenantGuid = tenantGuid, Hashes = deletedHashes });
                }
                fireLog(DatasourceLogLevel.Info, "Replication completed, records: " + totalCount);
                OnDatasourceReplicationCompleted?.Invoke(this, new DatasourceReplicationCompletedEventArgs() { IntegrationGuid = integrationGuid, Reference = reference, TotalCount = totalCount });
            }
            fireStatus(DatasourceStatus.Idle);
        }

        /// <summary>
        /// Only asks a running GetData or Replicate to stop after the portion being read.
        /// </summary>
        public void Cancel()
        {
            // The next request's startRequest clears this flag, so a Cancel made before a request
            // starts has no effect on it.
            cancelRequested = true;
        }

        protected void fireProgressInfo(string info, int? progress = null, int? target = null)
        {
            OnDatasourceProgress?.Invoke(this, new DatasourceProgressEventArgs()
            {
                IntegrationGuid = integrationGuid,
                Reference = reference,
                Status = status,
                Info = info,
                Progress = progress,
                Target = target
            });

            // The trace line is logged only when the log level is at least Trace.
            if (DatasourceLogLevel >= DatasourceLogLevel.Trace)
            {
                fireLog(DatasourceLogLevel.Trace, $"Fired Progress info: \"{info}\", progress:{progress}, target:{target}");
            }
        }

        protected void fireDatasourceEndpointProgressInfo(int progress, int? totalRecords = null)
        {
            OnEndpointProgressInfo?.Invoke(this, new DatasourceEndpointProgressInfoEventArgs()
            {
                Progress = progress,
                TotalRecords = totalRecords
            });

            if (DatasourceLogLevel >= DatasourceLogLevel.Trace)
            {
                fireLog(DatasourceLogLevel.Trace, $"Fired Endpoint Progress:{progress}, TotalRecords:{totalRecords}");
            }
        }

        /// <summary>
        /// True when the property holds a value in at least one record and every value it holds
        /// reads as a phone number: digits (at least six) with only + ( ) - . / and spaces between.
        /// </summary>
        protected bool PropertyContainsPhoneNumbers(string Property, IEnumerable<object> TestData)
        {
            int found = 0;
            foreach (var record in TestData)
            {
                // Every record is converted to a JObject, and a missing, null or blank value is
                // skipped rather than counted.
                var value = Newtonsoft.Json.Linq.JObject.FromObject(record)[Property];
                if (value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null || string.IsNullOrWhiteSpace(value.ToString()))
                    continue;
                if (value.Type != Newtonsoft.Json.Linq.JTokenType.String)
                    return false;
                string text = value.ToString();
                // "+49 (89) 123-456" passes, because it has 10 digits and only allowed separators.
                // "12345" fails with only 5 digits, and "12 34 56 x" fails on the letter. A single
                // failing value makes the whole answer false.
                if (text.Count(char.IsDigit) < 6 || text.Any(c => !char.IsDigit(c) && "+()-./ ".IndexOf(c) < 0))
                    return false;
                found++;
            }
            // Empty test data, or values that are all blank, give false.
            return found > 0;
        }

        private void startRequest(DatasourceRequest Request, string TenantGuid)
        {
            // Every GetData or Replicate call passes through here before its first event, so that
            // the events carry the ids of this request.
            if (Request == null) throw new ArgumentNullException("Request");
            cancelRequested = false;
            integrationGuid = Request.IntegrationGuid;
            reference = Request.Reference;
            tenantGuid = TenantGuid;
        }

        private void fireStatus(DatasourceStatus Status)
        {
            // Stored before the event is raised, so handlers and later progress events see the new
            // status.
            status = Status;
            OnDatasourceStatusChanged?.Invoke(this, new DatasourceStatusChangedEventArgs() { IntegrationGuid = integrationGuid, Reference = reference, Status = Status });
        }

        /// <summary>
        /// SHA-1 of the record's JSON, in hex: the same record gives the same hash in every run.
        /// </summary>
        private static string HashOf(object Record)
        {
            using (var sha1 = SHA1.Create())
            {
                // The hash depends on the serialized JSON, so the same values in the same property
                // order always give the same hash, while any change to a value gives a new hash.
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Record)));
                // Twenty bytes as lower-case hex give a 40-character hash.
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
