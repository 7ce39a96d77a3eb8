/*
 * Adapts a legacy RUS2015 datasource to IDatasource. The constructor loads the configured class by
 * reflection and subscribes once to its events, and each handler turns a legacy event into the
 * matching T... event stamped with the current task's Reference and IntegrationGuid. Export makes
 * a fresh TDeltaManager and starts Replicate with its stored hashes; the handlers then pass new
 * records through that manager into bulk-insert files, record deleted hashes, and write the hash
 * file only on completion. GetData, GetInfo and Cancel forward to the legacy datasource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LegacyEvents = BravaLor.Datasources.RUS2015.Events;
using LegacyInterface = BravaLor.Datasources.RUS2015.Interface;
using LegacySupport = BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasource2
{
  /// <summary>
  /// Runs a legacy RUS2015 datasource (the DLL and class that the configuration names, in the
  /// datasources folder) for TTaskManager: Export is its Replicate with the stored hashes of
  /// TDeltaManager, and its events are mapped onto the T... events.
  /// </summary>
  public class TDatasourceLegacy : IDatasource
  {
    private readonly LegacyInterface.IDatasource mDatasource;
    private readonly string mTenantGuid;
    /// <summary>
    /// Replaced by each Export; the record, delete and completed handlers use it, so they rely on
    /// Export having run first.
    /// </summary>
    private TDeltaManager mDeltaManager;
    private string mProgressUrl;
    /// <summary>
    /// Running total of records written to bulk-insert files, reported as InsertCount in each
    /// progress event.
    /// </summary>
    private int mInsertCount;

    public event EventHandler<TDatasourceAddDataEventArgs> OnAddData;
    public event EventHandler<TDatasourceCancelledEventArgs> OnCancelled;
    public event EventHandler<TDatasourceCompletedEventArgs> OnCompleted;
    public event EventHandler<TDatasourceDeleteDataEventArgs> OnDeleteData;
    public event EventHandler<TDatasourceFailedEventArgs> OnFailed;
    public event EventHandler<TDatasourceLogEventArgs> OnLog;
    public event EventHandler<TDatasourceProgressInfoEventArgs> OnProgressInfo;
    public event EventHandler<TDatasourceStatusChangedEventArgs> OnStatusChanged;

    public string IntegrationGuid { get; private set; }
    public string Reference { get; private set; }
    public bool Updating { get; private set; }

    public TDatasourceLegacy(TDatasourceConfiguration aConfiguration, string aTenantGuid, string aDatasourcesFolder)
    {
      mTenantGuid = aTenantGuid;
      // Path.Combine puts RelativeFilePath under the datasources folder, but a rooted
      // RelativeFilePath replaces the folder.
      Assembly lAssembly = Assembly.LoadFile(Path.Combine(aDatasourcesFolder, aConfiguration.RelativeFilePath));
      // GetType with throwOnError true throws when the class is missing instead of returning null;
      // CreateInstance with nonPublic true also accepts a non-public parameterless constructor.
      mDatasource = (LegacyInterface.IDatasource)Activator.CreateInstance(lAssembly.GetType(aConfiguration.Class, true), true);

      mDatasource.OnDatasourceNewHashRecords += (s, e) =>
      {
        // Legacy records carry their own hash, so RowHash is not used here; AddRows keeps only
        // records whose hash is neither stored nor already seen in this export.
        List<TDatasourceBulkInsertFileInfo> lFiles = mDeltaManager.AddRows(e.Records.Select(r => new KeyValuePair<string, string[]>(r.Hash, RecordValues(r.Data))));
        if (lFiles.Count > 0)
        {
          mInsertCount += lFiles.Sum(f => f.RecordCount);
          OnAddData?.Invoke(this, new TDatasourceAddDataEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, BulkInsertFiles = lFiles });
        }
      };
      mDatasource.OnDatasourceDeleteHashes += (s, e) =>
      {
        // Recorded so Save drops these hashes from the hash file; unlike TDatasourceBase,
        // OnDeleteData is raised at once for each batch the legacy datasource reports.
        mDeltaManager.AddDeletedHashes(e.Hashes);
        OnDeleteData?.Invoke(this, new TDatasourceDeleteDataEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Data = new HashSet<string>(e.Hashes) });
      };
      mDatasource.OnDatasourceReplicationCompleted += (s, e) =>
      {
        // Saving here means the hash file is rewritten only on completion; after a failure or
        // cancel the next export still compares against the last completed one.
        mDeltaManager.Save();
        OnStatusChanged?.Invoke(this, new TDatasourceStatusChangedEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Status = TDatasourceStatusEnum.Completed });
        OnCompleted?.Invoke(this, new TDatasourceCompletedEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, TotalCount = e.TotalCount });
      };
      mDatasource.OnDatasourceReplicationFailed += (s, e) =>
        OnFailed?.Invoke(this, new TDatasourceFailedEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Error = e.Error, UserFriendlyMessage = e.UserFriendlyMessage, HelpInfo = e.HelpInfo });
      mDatasource.OnDatasourceReplicationCancelled += (s, e) =>
        OnCancelled?.Invoke(this, new TDatasourceCancelledEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid });
      mDatasource.OnDatasourceProgress += (s, e) =>
        OnProgressInfo?.Invoke(this, new TDatasourceProgressInfoEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Status = Status(e.Status), InsertCount = mInsertCount, Progress = e.Progress, TotalRecords = e.Target, ProgressUrl = mProgressUrl });
      mDatasource.OnDatasourceStatusChanged += (s, e) =>
      {
        // Idle follows every call, whatever its end; the end has its own event.
        if (e.Status != LegacySupport.DatasourceStatus.Idle)
        {
          OnStatusChanged?.Invoke(this, new TDatasourceStatusChangedEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Status = Status(e.Status) });
        }
      };
      mDatasource.OnDatasourceLog += (s, e) =>
        OnLog?.Invoke(this, new TDatasourceLogEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Level = (TDatasourceLogLevelEnum)(int)e.Level, Message = e.Message });
    }

    /// <summary>
    /// Cancelling and Cancelled both become Cancelled, Failed stays Failed, and every other legacy
    /// status is reported as Import.
    /// </summary>
    private static TDatasourceStatusEnum Status(LegacySupport.DatasourceStatus aStatus)
    {
      switch (aStatus)
      {
        case LegacySupport.DatasourceStatus.Cancelling:
        case LegacySupport.DatasourceStatus.Cancelled:
          return TDatasourceStatusEnum.Cancelled;
        case LegacySupport.DatasourceStatus.Failed:
          return TDatasourceStatusEnum.Failed;
        default:
          return TDatasourceStatusEnum.Import;
      }
    }

    /// <summary>
    /// The values of a legacy record (an object of properties) in their order, for the
    /// bulk-insert file.
    /// </summary>
    private static string[] RecordValues(object aRecord)
    {
      JToken lRecord = JToken.FromObject(aRecord);
      // An object gives its property values in declared order, an array its elements, and any
      // other value becomes a one-item row.
      IEnumerable<JToken> lValues = lRecord is JObject ? ((JObject)lRecord).Properties().Select(p => p.Value) : lRecord is JArray ? lRecord.Children() : new[] { lRecord };
      // Strings are taken as they are, null becomes "", anything else compact JSON; e.g. { Name =
      // "Ann", Age = 30, Note = null } gives ["Ann", "30", ""].
      return lValues.Select(v => v.Type == JTokenType.String ? (string)v : v.Type == JTokenType.Null ? "" : v.ToString(Formatting.None)).ToArray();
    }

    public void Export(TDatasourceSchedulerUpdateTask aSchedulerUpdateTask, int aPortionSize)
    {
      Reference = aSchedulerUpdateTask.UpdateReference;
      IntegrationGuid = aSchedulerUpdateTask.IntegrationGuid;
      mProgressUrl = aSchedulerUpdateTask.ProgressUrl;
      bool lFullImport = aSchedulerUpdateTask.FullImport;
      Updating = true;
      try
      {
        // On a full import the manager loads no stored hashes, so Replicate receives an empty set.
        mDeltaManager = new TDeltaManager(IntegrationGuid, lFullImport);
        mDatasource.Replicate(new LegacyInterface.DatasourceReplicateRequest()
        {
          IntegrationGuid = IntegrationGuid,
          Reference = Reference,
          TenantGuid = mTenantGuid,
          JsonDatasourceSettings = JsonConvert.SerializeObject(aSchedulerUpdateTask.DatasourceSettings),
          FullImport = lFullImport,
          PortionSize = aPortionSize,
          Hashes = mDeltaManager.StoredHashes
        });
      }
      catch (Exception vException)
      {
        // A throw from the manager or from Replicate lands here; Error keeps the full exception
        // text with its stack trace, and no status change is raised.
        OnFailed?.Invoke(this, new TDatasourceFailedEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Error = vException.ToString(), UserFriendlyMessage = vException.Message });
      }
      finally
      {
        Updating = false;
      }
    }

    public TDatasourceGetDataResult GetData(TDatasourceDataPreviewRequest aRequest)
    {
      Reference = aRequest.Reference;
      LegacyInterface.DatasourceGetDataResult lResult = mDatasource.GetData(new LegacyInterface.DatasourceGetDataRequest()
      {
        Reference = aRequest.Reference,
        JsonDatasourceSettings = aRequest.JsonDatasourceSettings,
        Size = aRequest.RequestSize
      });
      return new TDatasourceGetDataResult()
      {
        JsonDatasourceSettings = lResult.JsonDatasourceSettings,
        JsonDatasourceFields = lResult.JsonDatasourceFields,
        Data = lResult.Data,
        TotalRecords = lResult.TotalRecords < 0 ? (int?)null : lResult.TotalRecords
      };
    }

    public object GetInfo(string aJsonRequest)
    {
      return mDatasource.GetInfo(aJsonRequest);
    }

    public void Cancel()
    {
      mDatasource.Cancel();
    }
  }
}
