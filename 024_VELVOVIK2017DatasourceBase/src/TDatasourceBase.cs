using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.GeneralLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BravaLor.Datasource2
{
  /// <summary>
  /// Base of the T-prefixed datasources. A datasource overrides InitializeDatasource (calling the
  /// base first), CreateDatasourceFields, AddDatasourceRows, and where it can GetTotal and
  /// DatasourceGetInfo; it sets Failed when it cannot go on. One instance serves one task.
  /// </summary>
  public abstract class TDatasourceBase : IDatasource
  {
    private readonly List<TDatasourceField> mFields = new List<TDatasourceField>();
    private volatile bool mCancelled;
    private string mProgressUrl;
    private int mInsertCount;
    /// <summary>
    /// The last error the datasource logged, and the one it had logged when it first set Failed,
    /// which explains a Failed run.
    /// </summary>
    private string mLastError;
    private string mFailReason;
    private bool mFailed;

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

    protected bool Failed
    {
      get { return mFailed; }
      set
      {
        if (value && !mFailed)
        {
          mFailReason = mLastError;
        }
        mFailed = value;
      }
    }

    protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
    {
      Failed = false;
      mFields.Clear();
    }

    protected abstract void CreateDatasourceFields();

    /// <summary>
    /// Adds about aRequestSize rows to aList (a datasource may add more) and moves aIndex on;
    /// returns false when there is nothing more to read.
    /// </summary>
    protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

    /// <summary>
    /// Called once before the first rows are read; null when the total is not known.
    /// </summary>
    protected virtual int? GetTotal()
    {
      return null;
    }

    protected virtual object DatasourceGetInfo(string aInfo)
    {
      return "Unknown GetInfo request.";
    }

    protected void AddDatasourceField(TDatasourceField aField)
    {
      mFields.Add(aField);
    }

    /// <summary>
    /// The number in international form ("+49895550501"), read with the dialling rules of the
    /// machine user's country; "" when it can't be put in that form.
    /// </summary>
    protected string NumberwizardInternationalFormat(string aNumber)
    {
      try
      {
        return new NumberWizard(NumberWizardSupport.GetUserCountryCode(), "").InternationalFormat(aNumber);
      }
      catch (Exception)
      {
        return "";
      }
    }

    protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
    {
      if (aLevel == TDatasourceLogLevelEnum.Error)
      {
        mLastError = aMessage;
      }
      OnLog?.Invoke(this, new TDatasourceLogEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Level = aLevel, Message = aMessage });
    }

    protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int aProgress, int? aTotal)
    {
      OnProgressInfo?.Invoke(this, new TDatasourceProgressInfoEventArgs()
      {
        Reference = Reference,
        IntegrationGuid = IntegrationGuid,
        Status = aStatus,
        InsertCount = mInsertCount,
        Progress = aProgress,
        TotalRecords = aTotal,
        ProgressUrl = mProgressUrl
      });
    }

    private void FireStatusChangedEvent(TDatasourceStatusEnum aStatus)
    {
      OnStatusChanged?.Invoke(this, new TDatasourceStatusChangedEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Status = aStatus });
    }

    private void FireFailedEvent(string aError)
    {
      FireStatusChangedEvent(TDatasourceStatusEnum.Failed);
      OnFailed?.Invoke(this, new TDatasourceFailedEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Error = aError, UserFriendlyMessage = aError });
    }

    /// <summary>
    /// Reads the rows portion after portion; only rows whose hash the last completed export did
    /// not store are written to bulk-insert files (OnAddData), and the stored hashes not seen again
    /// are reported by OnDeleteData when the export completes. The hash file is only rewritten then.
    /// </summary>
    public void Export(TDatasourceSchedulerUpdateTask aSchedulerUpdateTask, int aPortionSize)
    {
      Reference = aSchedulerUpdateTask.UpdateReference;
      IntegrationGuid = aSchedulerUpdateTask.IntegrationGuid;
      mProgressUrl = aSchedulerUpdateTask.ProgressUrl;
      bool lFullImport = aSchedulerUpdateTask.FullImport;
      Updating = true;
      try
      {
        FireStatusChangedEvent(TDatasourceStatusEnum.Import);
        TDeltaManager lDeltaManager = new TDeltaManager(IntegrationGuid, lFullImport);
        InitializeDatasource(JsonConvert.SerializeObject(aSchedulerUpdateTask.DatasourceSettings), lFullImport);
        CreateDatasourceFields();
        int? lTotal = GetTotal();
        int lIndex = 0;
        int lCount = 0;
        bool lMore = true;
        while (lMore && !Failed && !mCancelled)
        {
          List<string[]> lList = new List<string[]>();
          lMore = AddDatasourceRows(ref lIndex, aPortionSize, lTotal, lList);
          if (Failed || mCancelled)
          {
            break;
          }
          lCount += lList.Count;
          List<TDatasourceBulkInsertFileInfo> lFiles = lDeltaManager.AddRows(lList.Select(r => new KeyValuePair<string, string[]>(TDeltaManager.RowHash(r), r)));
          if (lFiles.Count > 0)
          {
            mInsertCount += lFiles.Sum(f => f.RecordCount);
            OnAddData?.Invoke(this, new TDatasourceAddDataEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, BulkInsertFiles = lFiles });
          }
          FireProgressInfoEvent(TDatasourceStatusEnum.Import, lIndex, lTotal);
        }
        if (mCancelled)
        {
          FireStatusChangedEvent(TDatasourceStatusEnum.Cancelled);
          OnCancelled?.Invoke(this, new TDatasourceCancelledEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid });
        }
        else if (Failed)
        {
          FireFailedEvent(mFailReason ?? "The datasource failed.");
        }
        else
        {
          HashSet<string> lDeletedHashes = lDeltaManager.DeletedHashes();
          if (lDeletedHashes.Count > 0)
          {
            OnDeleteData?.Invoke(this, new TDatasourceDeleteDataEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, Data = lDeletedHashes });
          }
          lDeltaManager.Save();
          FireStatusChangedEvent(TDatasourceStatusEnum.Completed);
          OnCompleted?.Invoke(this, new TDatasourceCompletedEventArgs() { Reference = Reference, IntegrationGuid = IntegrationGuid, TotalCount = lCount });
        }
      }
      catch (Exception vException)
      {
        FireLogEvent(TDatasourceLogLevelEnum.Error, "Export failed: " + vException.Message);
        FireFailedEvent(vException.Message);
      }
      finally
      {
        Updating = false;
      }
    }

    /// <summary>
    /// Reads up to RequestSize rows; a failure throws, with the error that made it fail.
    /// </summary>
    public TDatasourceGetDataResult GetData(TDatasourceDataPreviewRequest aRequest)
    {
      Reference = aRequest.Reference;
      InitializeDatasource(aRequest.JsonDatasourceSettings, false);
      CreateDatasourceFields();
      int? lTotal = GetTotal();
      List<string[]> lData = new List<string[]>();
      int lIndex = 0;
      bool lMore = true;
      while (lMore && lData.Count < aRequest.RequestSize && !Failed && !mCancelled)
      {
        lMore = AddDatasourceRows(ref lIndex, Math.Min(aRequest.PortionSize, aRequest.RequestSize - lData.Count), lTotal, lData);
      }
      if (Failed)
      {
        throw new Exception(mFailReason ?? "The datasource failed.");
      }
      return new TDatasourceGetDataResult()
      {
        JsonDatasourceSettings = aRequest.JsonDatasourceSettings,
        JsonDatasourceFields = JsonConvert.SerializeObject(mFields),
        Data = lData.Take(aRequest.RequestSize).ToList(),
        TotalRecords = lTotal
      };
    }

    /// <summary>
    /// The request names what is asked in "Resource" and may carry the datasource's "Settings".
    /// </summary>
    public object GetInfo(string aJsonRequest)
    {
      JObject lRequest = JObject.Parse(aJsonRequest);
      if (lRequest["Settings"] != null)
      {
        InitializeDatasource(lRequest["Settings"].ToString(Formatting.None), false);
      }
      return DatasourceGetInfo((string)lRequest["Resource"]);
    }

    /// <summary>
    /// Only sets a flag: the running export or preview stops after its current portion.
    /// </summary>
    public void Cancel()
    {
      mCancelled = true;
    }
  }
}
