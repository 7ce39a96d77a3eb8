/*
 * Runs datasource plugins on worker threads and turns their callbacks into events that the host
 * can subscribe to. Initialize must succeed first: it fills the configuration list from
 * config.json, and every task looks up its datasource type in that list. Each public AddTask
 * method starts one thread. The thread finds the configuration and builds an instance through
 * GetDllInstance, either as a legacy wrapper or by loading an assembly from the Datasources
 * folder. The instance stays in mCurrentDatasources while its call runs, so CancelAll, CancelTask
 * and FillTasks can reach it under mCurrentDatasourcesLock. The instance's events come back
 * through the Datasource*Event handlers, which re-raise them through the Fire* methods.
 */
using BravaLor.Datasource2;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Dynamic;

namespace VELVOVIK2017
{
  class TTaskManager
  {
    /// <summary>
    /// Portion size passed to Export when the matching configuration leaves PortionSize null.
    /// </summary>
    private const Int32 cExportRequestSizeDefault = 10000;

    /// <summary>
    /// Serializes every plugin construction, legacy and reflection-loaded alike, so only one
    /// instance is built at a time.
    /// </summary>
    private readonly object mDllLoadLock = new object();
    /// <summary>
    /// Guards both mCurrentDatasources and mCurrentPurgingDatasources; FillTasks reads both lists
    /// under this one lock.
    /// </summary>
    private readonly object mCurrentDatasourcesLock = new object();
    /// <summary>
    /// Instances whose GetData, GetInfo or Export call is running. Each worker adds its instance
    /// before the call and removes it in a finally block, so the cancel methods only reach
    /// instances whose call is still running.
    /// </summary>
    private List<IDatasource> mCurrentDatasources = new List<IDatasource>();
    /// <summary>
    /// Purges in progress, stored as integration guid and reference pairs; FillTasks reports them
    /// next to the updating datasources.
    /// </summary>
    private List<TCurrentUpdateTask> mCurrentPurgingDatasources = new List<TCurrentUpdateTask>();
    /// <summary>
    /// Filled by Initialize and null until then; GetDatasourceConfiguration enumerates it.
    /// </summary>
    private List<TDatasourceConfiguration> mDatasourceConfigurations;

    /// <summary>
    /// Duplicates are allowed; each add is meant to be paired with one
    /// CurrentPurgingDatasourcesDelete call for the same pair.
    /// </summary>
    protected void CurrentPurgingDatasourcesAdd(string aIntegrationGuid, string aReference)
    {
      TCurrentUpdateTask lCurrentUpdateTask = new TCurrentUpdateTask()
      {
        IntegrationGuid = aIntegrationGuid,
        UpdateReference = aReference
      };
      lock (mCurrentDatasourcesLock)
      {
        mCurrentPurgingDatasources.Add(lCurrentUpdateTask);
      }
    }

    /// <summary>
    /// Removes only the first entry whose guid and reference both match, and does nothing when none
    /// match. The break is required, because going on with the foreach after changing the list
    /// would throw.
    /// </summary>
    protected void CurrentPurgingDatasourcesDelete(string aIntegrationGuid, string aReference)
    {
      lock (mCurrentDatasourcesLock)
      {
        foreach (TCurrentUpdateTask lCurrentUpdateTask in mCurrentPurgingDatasources)
        {
          if (lCurrentUpdateTask.IntegrationGuid == aIntegrationGuid && lCurrentUpdateTask.UpdateReference == aReference)
          {
            mCurrentPurgingDatasources.Remove(lCurrentUpdateTask);
            break;
          }
        }
      }
    }

    /// <summary>
    /// Linear search on Reference, and the first match wins. Returns null when no entry matches;
    /// GetDllInstance logs that case as a missing configuration.
    /// </summary>
    protected TDatasourceConfiguration GetDatasourceConfiguration(string aDatasourceType)
    {
      foreach (TDatasourceConfiguration lDatasourceConfiguration in mDatasourceConfigurations)
      {
        if (lDatasourceConfiguration.Reference == aDatasourceType)
        {
          return lDatasourceConfiguration;
        }
      }
      return null;
    }

    /// <summary>
    /// Maps each level to the host level of the same name, and any value not listed falls back to
    /// Debug.
    /// </summary>
    protected TLogLevelEnum DatasourceLogLevelToLogLevel(TDatasourceLogLevelEnum aDatasourceLogLevel)
    {
      switch (aDatasourceLogLevel)
      {
        case TDatasourceLogLevelEnum.Off:
          return TLogLevelEnum.Off;

        case TDatasourceLogLevelEnum.Error:
          return TLogLevelEnum.Error;

        case TDatasourceLogLevelEnum.Warning:
          return TLogLevelEnum.Warning;

        case TDatasourceLogLevelEnum.Info:
          return TLogLevelEnum.Info;

        case TDatasourceLogLevelEnum.Debug:
          return TLogLevelEnum.Debug;

        case TDatasourceLogLevelEnum.Trace:
          return TLogLevelEnum.Trace;

        default:
          return TLogLevelEnum.Debug;
      }
    }

    /// <summary>
    /// Returns null when the configuration is null, the file is missing, the class is not found or
    /// loading throws; callers treat null as "Instance not found". The work runs under
    /// mDllLoadLock.
    /// </summary>
    protected IDatasource GetDllInstance(TDatasourceConfiguration aDatasourceConfiguration)
    {
      IDatasource lResult = null;
      if (aDatasourceConfiguration != null)
      {
        lock (mDllLoadLock)
        {
          // Legacy entries are wrapped in TDatasourceLegacy, whose events are typed, so handlers
          // are attached directly.
          if (aDatasourceConfiguration.Legacy)
          {
            try
            {
              FireLogEvent(TLogLevelEnum.Debug, "Attempting to load legacy datasource");

              // The tenant guid comes from OnGetTenantGuid subscribers, which run synchronously
              // here while mDllLoadLock is held.
              TDatasourceLegacy lDatasourceLegacy = new TDatasourceLegacy(aDatasourceConfiguration, FireGetTenantGuidEvent(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Datasources"));

              lDatasourceLegacy.OnAddData += new EventHandler<TDatasourceAddDataEventArgs>(DatasourceAddDataEvent);
              lDatasourceLegacy.OnCancelled += new EventHandler<TDatasourceCancelledEventArgs>(DatasourceCancelledEvent);
              lDatasourceLegacy.OnCompleted += new EventHandler<TDatasourceCompletedEventArgs>(DatasourceCompletedEvent);
              lDatasourceLegacy.OnDeleteData += new EventHandler<TDatasourceDeleteDataEventArgs>(DatasourceDeleteDataEvent);
              lDatasourceLegacy.OnFailed += new EventHandler<TDatasourceFailedEventArgs>(DatasourceFailedEvent);
              lDatasourceLegacy.OnLog += new EventHandler<TDatasourceLogEventArgs>(DatasourceLogEvent);
              lDatasourceLegacy.OnProgressInfo += new EventHandler<TDatasourceProgressInfoEventArgs>(DatasourceProgressInfoEvent);
              lDatasourceLegacy.OnStatusChanged += new EventHandler<TDatasourceStatusChangedEventArgs>(DatasourceStatusChangedEvent);

              lResult = lDatasourceLegacy;
            }
            catch (Exception vException)
            {
              lResult = null;
              FireLogEvent(TLogLevelEnum.Debug, "Failed to load legacy datasource: e=" + vException.Message);
            }
          }
          else
          {
            try
            {
              // RelativeFilePath is appended under the Datasources folder; for example
              // "Sql\Sql.dll" becomes BaseDirectory\Datasources\Sql\Sql.dll. When the file is
              // missing the result stays null and nothing is logged.
              String vFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Datasources\\" + aDatasourceConfiguration.RelativeFilePath);
              if (File.Exists(vFilePath))
              {
                Assembly vAssembly = Assembly.LoadFile(vFilePath);
                Type vAssemblyType = vAssembly.GetType(aDatasourceConfiguration.Class);
                if (vAssemblyType != null)
                {
                  // The class must expose all eight events under these names. If one is missing,
                  // GetEvent yields null, the subscription throws, and the catch below turns the
                  // whole load into a null result.
                  lResult = vAssembly.CreateInstance(aDatasourceConfiguration.Class) as IDatasource;

                  // Events are looked up by name on the concrete type and subscribed through
                  // reflection, so the handlers are found by method name.
                  SetDSEventHandler(lResult, vAssemblyType.GetEvent("OnAddData"), typeof(EventHandler<TDatasourceAddDataEventArgs>), "DatasourceAddDataEvent");
                  SetDSEventHandler(lResult, vAssemblyType.GetEvent("OnCancelled"), typeof(EventHandler<TDatasourceCancelledEventArgs>), "DatasourceCancelledEvent");
                  SetDSEventHandler(lResult, vAssemblyType.GetEvent("OnCompleted"), typeof(EventHandler<TDatasourceCompletedEventArgs>), "DatasourceCompletedEvent");
                  SetDSEventHandler(lResult, vAssemblyType.GetEvent("OnDeleteData"), typeof(EventHandler<TDatasourceDeleteDataEventArgs>), "DatasourceDeleteDataEvent");
                  SetDSEventHandler(lResult, vAssemblyType.GetEvent("OnFailed"), typeof(EventHandler<TDatasourceFailedEventArgs>), "DatasourceFailedEvent");
                  SetDSEventHandler(lResult, vAssemblyType.GetEvent("OnLog"), typeof(EventHandler<TDatasourceLogEventArgs>), "DatasourceLogEvent");
                  SetDSEventHandler(lResult, vAssemblyType.GetEvent("OnProgressInfo"), typeof(EventHandler<TDatasourceProgressInfoEventArgs>), "DatasourceProgressInfoEvent");
                  SetDSEventHandler(lResult, vAssemblyType.GetEvent("OnStatusChanged"), typeof(EventHandler<TDatasourceStatusChangedEventArgs>), "DatasourceStatusChangedEvent");
                }
              }
            }
            catch (Exception vException)
            {
              lResult = null;
              FireLogEvent(TLogLevelEnum.Error, String.Format("Failed to load datasource. File={0}, Class={1}, Exception={2}", aDatasourceConfiguration.RelativeFilePath, aDatasourceConfiguration.Class,
                vException.Message));
            }
          }
        }
      }
      else
      {
        FireLogEvent(TLogLevelEnum.Error, "Failed to load datasource. Datasource configuration does not exist.");
      }
      return lResult;
    }

    /// <summary>
    /// Builds a delegate of type aType bound to the method of this object named aProcedure, then
    /// calls the event's add accessor on aDatasource. Renaming a Datasource*Event handler breaks
    /// loading at run time, and the failure only shows up in the catch of GetDllInstance.
    /// </summary>
    private void SetDSEventHandler(IDatasource aDatasource, EventInfo aEvent, Type aType, string aProcedure)
    {
      var lHandler = Delegate.CreateDelegate(aType, this, aProcedure);
      var lAddMethod = aEvent.GetAddMethod();
      var lArguments = new object[] { lHandler };
      lAddMethod.Invoke(aDatasource, lArguments);
    }

    /// <summary>
    /// Reads the file as UTF-8 and parses it into the same list shape that Initialize uses, but
    /// returns the list without storing it.
    /// </summary>
    protected List<TDatasourceConfiguration> ReadConfig(string aConfigurationFilePath)
    {
      string lJson = File.ReadAllText(aConfigurationFilePath, Encoding.UTF8);
      return JsonConvert.DeserializeObject<List<TDatasourceConfiguration>>(lJson);
    }

    /// <summary>
    /// Every public event is raised synchronously on whichever thread calls the matching Fire
    /// method, usually a task's worker thread.
    /// </summary>
    public event EventHandler<TDatasourceAddDataEventArgs> OnDatasourceAddData;

    public event EventHandler<TDatasourceCancelledEventArgs> OnDatasourceCancelled;

    /// <summary>
    /// Raised from CancelTask while mCurrentDatasourcesLock is held, so slow handlers hold up
    /// threads that start or finish tasks.
    /// </summary>
    public event EventHandler<TDatasourceCancellingEventArgs> OnDatasourceCancelling;

    public event EventHandler<TDatasourceCompletedEventArgs> OnDatasourceCompleted;

    public event EventHandler<TDatasourceDeleteDataEventArgs> OnDatasourceDeleteData;

    public event EventHandler<TDatasourceFailedEventArgs> OnDatasourceFailed;

    public event EventHandler<TDatasourceProgressInfoEventArgs> OnDatasourceProgressInfo;

    /// <summary>
    /// Raised before Export when the action is a purge variant; the pair is listed in
    /// mCurrentPurgingDatasources while handlers run.
    /// </summary>
    public event EventHandler<TDatasourceEventArgs> OnDatasourcePurge;

    public event EventHandler<TDatasourceStatusChangedEventArgs> OnDatasourceStatusChanged;

    public event EventHandler<TGetDataResultEventArgs> OnGetDataResult;

    public event EventHandler<TGetInfoResultEventArgs> OnGetInfoResult;

    /// <summary>
    /// Subscribers set TenantGuid on the args; the value they leave there is what the legacy
    /// wrapper receives.
    /// </summary>
    public event EventHandler<TGetTenantGuidEventArgs> OnGetTenantGuid;

    public event EventHandler<TLogEventArgs> OnLog;

    /// <summary>
    /// Worker for a GetData preview request. Once an instance exists, the finally block raises
    /// OnGetDataResult exactly once, carrying either the result or the failure reason.
    /// </summary>
    protected void ThreadAddTaskGetData(string aFerbRequestId, TFerbGetDataParams aFerbGetDataParams)
    {
      FireLogEvent(TLogLevelEnum.Debug, "ThreadAddTaskGetData " + aFerbRequestId);
      try
      {
        // An empty reason in the result event means GetData returned without throwing.
        string lFailReason = "";
        TDatasourceConfiguration lDatasourceConfiguration = GetDatasourceConfiguration(aFerbGetDataParams.DatasourceType);
        IDatasource lDatasource = GetDllInstance(lDatasourceConfiguration);
        if (lDatasource != null)
        {
          lock (mCurrentDatasourcesLock)
          {
            mCurrentDatasources.Add(lDatasource);
          }
          TDatasourceGetDataResult lGetDataResult = null;
          try
          {
            try
            {
              // The settings object is serialized back to JSON for the plugin. The portion size is
              // fixed at 100000, and the request size is the caller's ReturnSize.
              TDatasourceDataPreviewRequest lPreviewRequest = new TDatasourceDataPreviewRequest()
              {
                Reference = aFerbRequestId,
                JsonDatasourceSettings = JsonConvert.SerializeObject(aFerbGetDataParams.DatasourceSettings),
                PortionSize = 100000,
                RequestSize = aFerbGetDataParams.ReturnSize
              };
              lGetDataResult = lDatasource.GetData(lPreviewRequest);
            }
            catch (Exception vException)
            {
              lFailReason = vException.Message;
              FireLogEvent(TLogLevelEnum.Error, "GetData() failed: " + lFailReason);
            }
          }
          finally
          {
            // The result event is raised before the instance is removed from the list, so the
            // instance can still be cancelled while handlers run. If GetData threw, the result is
            // null and the reason holds the exception message.
            FireDatasourceGetDataResultEvent(aFerbRequestId, lGetDataResult, lFailReason);
            lock (mCurrentDatasourcesLock)
            {
              mCurrentDatasources.Remove(lDatasource);
            }
          }
        }
        else
        {
          lFailReason = "Instance not found";
          FireLogEvent(TLogLevelEnum.Error, "GetData() failed: " + lFailReason);
          FireDatasourceGetDataResultEvent(aFerbRequestId, null, lFailReason);
        }
      }
      catch (Exception vException)
      {
        // Catches failures from the configuration lookup or the load itself; no result event is
        // raised on this path.
        FireLogEvent(TLogLevelEnum.Error, "Failed to load datasource dll: " + vException.Message);
      }
    }

    /// <summary>
    /// Worker for a GetInfo request. Errors reach the caller as a TErrorMessage with Code 0, not as
    /// a reason string.
    /// </summary>
    protected void ThreadAddTaskGetInfo(string aFerbRequestId, TFerbGetInfoParams aFerbGetInfoParams)
    {
      TDatasourceConfiguration lDatasourceConfiguration = GetDatasourceConfiguration(aFerbGetInfoParams.DatasourceType);
      IDatasource lDatasource = GetDllInstance(lDatasourceConfiguration);
      if (lDatasource != null)
      {
        lock (mCurrentDatasourcesLock)
        {
          mCurrentDatasources.Add(lDatasource);
        }
        object lGetInfoResult = null;
        try
        {
          try
          {
            lGetInfoResult = lDatasource.GetInfo(JsonConvert.SerializeObject(aFerbGetInfoParams.Request));
            // This success event is raised inside the try, so an exception from one of its
            // handlers also lands in the catch below. That catch then raises an error result for
            // the same request id.
            FireDatasourceGetInfoResultEvent(aFerbRequestId, lGetInfoResult, null);
          }
          catch (Exception vException)
          {
            FireLogEvent(TLogLevelEnum.Error, "GetInfo() failed: " + vException.Message);
            FireDatasourceGetInfoResultEvent(aFerbRequestId, null, new TErrorMessage()
            {
              Code = 0,
              Message = vException.Message
            });
          }
        }
        finally
        {
          lock (mCurrentDatasourcesLock)
          {
            mCurrentDatasources.Remove(lDatasource);
          }
        }
      }
      else
      {
        FireLogEvent(TLogLevelEnum.Error, "GetInfo() failed: instance not found");
        FireDatasourceGetInfoResultEvent(aFerbRequestId, null, new TErrorMessage()
        {
          Code = 0,
          Message = "Instance not found"
        });
      }
    }

    /// <summary>
    /// Worker for a scheduled export; the task object is the private copy made by AddTaskExport.
    /// </summary>
    protected void ThreadAddTaskExport(TDatasourceSchedulerUpdateTask aSchedulerUpdateTask)
    {
      FireLogEvent(TLogLevelEnum.Debug, "ThreadAddTaskExport " + aSchedulerUpdateTask.UpdateReference);
      TDatasourceConfiguration lDatasourceConfiguration = GetDatasourceConfiguration(aSchedulerUpdateTask.DatasourceType);
      IDatasource lDatasource = GetDllInstance(lDatasourceConfiguration);
      if (lDatasource != null)
      {
        lock (mCurrentDatasourcesLock)
        {
          mCurrentDatasources.Add(lDatasource);
        }
        try
        {
          //  Check the purge option
          String lIntegrationHashFilePath = TDeltaManager.IntegrationHashFilePath(aSchedulerUpdateTask.IntegrationGuid);
          // A missing hash file for the integration turns a DataExport into PurgeDataExport and an
          // InfoExport into PurgeInfoExport; other actions are unchanged. The changed ActionId is
          // also what Export receives.
          if (!File.Exists(lIntegrationHashFilePath))
          {
            if (aSchedulerUpdateTask.ActionId == TDatasourceSchedulerAction.DataExport)
            {
              aSchedulerUpdateTask.ActionId = TDatasourceSchedulerAction.PurgeDataExport;
            }
            else if (aSchedulerUpdateTask.ActionId == TDatasourceSchedulerAction.InfoExport)
            {
              aSchedulerUpdateTask.ActionId = TDatasourceSchedulerAction.PurgeInfoExport;
            }
          }

          // Reports Queued with an insert count of 0 and no progress or total before any purge or
          // export work starts.
          FireDatasourceProgressInfoEvent(aSchedulerUpdateTask.UpdateReference, aSchedulerUpdateTask.IntegrationGuid, TDatasourceStatusEnum.Queued, 0, null, null, aSchedulerUpdateTask.ProgressUrl);

          //  Purge if requested
          if (aSchedulerUpdateTask.ActionId == TDatasourceSchedulerAction.PurgeDataExport || aSchedulerUpdateTask.ActionId == TDatasourceSchedulerAction.PurgeInfoExport)
          {
            // The purge is listed only while the purge event handlers run synchronously; the entry
            // is removed even if a handler throws.
            CurrentPurgingDatasourcesAdd(aSchedulerUpdateTask.IntegrationGuid, aSchedulerUpdateTask.UpdateReference);
            try
            {
              FireDatasourcePurgeEvent(aSchedulerUpdateTask.UpdateReference, aSchedulerUpdateTask.IntegrationGuid);
            }
            finally
            {
              CurrentPurgingDatasourcesDelete(aSchedulerUpdateTask.IntegrationGuid, aSchedulerUpdateTask.UpdateReference);
            }
          }

          // The configuration is not null here, because GetDllInstance only returns an instance
          // for a non-null configuration. A PortionSize of null falls back to 10000.
          if (lDatasourceConfiguration.PortionSize != null)
          {
            lDatasource.Export(aSchedulerUpdateTask, lDatasourceConfiguration.PortionSize.Value);
          }
          else
          {
            lDatasource.Export(aSchedulerUpdateTask, cExportRequestSizeDefault);
          }
        }
        catch (Exception vException)
        {
          // Export failures are only logged here; any failure the plugin reports itself arrives
          // through DatasourceFailedEvent.
          FireLogEvent(TLogLevelEnum.Error, "Export() failed: " + vException.Message);
        }
        finally
        {
          lock (mCurrentDatasourcesLock)
          {
            mCurrentDatasources.Remove(lDatasource);
          }
        }
      }
      else
      {
        // No progress, failed or completed event is raised when the instance cannot be built, only
        // this log line.
        FireLogEvent(TLogLevelEnum.Error, "ThreadAddTaskExport Instance is null");
      }

    }

    /// <summary>
    /// This and the handlers below relay plugin events: each copies the fields into new event args
    /// with this manager as sender.
    /// </summary>
    protected void DatasourceAddDataEvent(object aSender, TDatasourceAddDataEventArgs aEventArgs)
    {
      FireDatasourceAddDataEvent(aEventArgs.Reference, aEventArgs.IntegrationGuid, aEventArgs.BulkInsertFiles);
    }

    protected void DatasourceCancelledEvent(object aSender, TDatasourceCancelledEventArgs aEventArgs)
    {
      FireDatasourceCancelledEvent(aEventArgs.Reference, aEventArgs.IntegrationGuid);
    }

    protected void DatasourceCompletedEvent(object aSender, TDatasourceCompletedEventArgs aEventArgs)
    {
      FireDatasourceCompletedEvent(aEventArgs.Reference, aEventArgs.IntegrationGuid, aEventArgs.TotalCount);
    }

    protected void DatasourceDeleteDataEvent(object aSender, TDatasourceDeleteDataEventArgs aEventArgs)
    {
      FireDatasourceDeleteDataEvent(aEventArgs.Reference, aEventArgs.IntegrationGuid, aEventArgs.Data);
    }

    protected void DatasourceFailedEvent(object aSender, TDatasourceFailedEventArgs aEventArgs)
    {
      FireDatasourceFailedEvent(aEventArgs.Reference, aEventArgs.IntegrationGuid, aEventArgs.Error, aEventArgs.UserFriendlyMessage, aEventArgs.HelpInfo);
    }

    /// <summary>
    /// Uses the legacy key when one is given, otherwise a per-integration key under
    /// HKEY_LOCAL_MACHINE. CreateSubKey opens the key if it exists and creates it if not, then the
    /// stored value is returned as a string.
    /// </summary>
    protected void DatasourceLocalSettingReadEvent(object aSender, TDatasourceLocalSettingEventArgs aEventArgs)
    {
      RegistryKey lKey;
      if (!String.IsNullOrEmpty(aEventArgs.LegacyRegistryKey))
      {
        lKey = Registry.LocalMachine.CreateSubKey(aEventArgs.LegacyRegistryKey);
      }
      else
      {
        lKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BravaLor\Datasources\LocalSettings\" + aEventArgs.IntegrationGuid);
      }
      using (lKey)
      {
        aEventArgs.Value = lKey.GetValue(aEventArgs.Identifier).ToString();
      }
    }

    /// <summary>
    /// Chooses the key the same way as the read handler, so a value written here is read back from
    /// the same location.
    /// </summary>
    protected void DatasourceLocalSettingWriteEvent(object aSender, TDatasourceLocalSettingEventArgs aEventArgs)
    {
      RegistryKey lKey;
      if (!String.IsNullOrEmpty(aEventArgs.LegacyRegistryKey))
      {
        lKey = Registry.LocalMachine.CreateSubKey(aEventArgs.LegacyRegistryKey);
      }
      else
      {
        lKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BravaLor\Datasources\LocalSettings\" + aEventArgs.IntegrationGuid);
      }
      using (lKey)
      {
        lKey.SetValue(aEventArgs.Identifier, aEventArgs.Value);
      }
    }

    /// <summary>
    /// Maps the plugin's level and prefixes the message with the reference and integration guid, so
    /// lines from concurrent tasks can be told apart.
    /// </summary>
    protected void DatasourceLogEvent(object aSender, TDatasourceLogEventArgs aEventArgs)
    {
      FireLogEvent(DatasourceLogLevelToLogLevel(aEventArgs.Level), $"[Datasource log - Reference={aEventArgs.Reference}, IntegrationGuid={aEventArgs.IntegrationGuid}] " + aEventArgs.Message);
    }

    protected void DatasourceProgressInfoEvent(object aSender, TDatasourceProgressInfoEventArgs aEventArgs)
    {
      FireDatasourceProgressInfoEvent(aEventArgs.Reference, aEventArgs.IntegrationGuid, aEventArgs.Status, aEventArgs.InsertCount, aEventArgs.Progress, aEventArgs.TotalRecords, aEventArgs.ProgressUrl);
    }

    protected void DatasourceStatusChangedEvent(object aSender, TDatasourceStatusChangedEventArgs aEventArgs)
    {
      FireDatasourceStatusChangedEvent(aEventArgs.Reference, aEventArgs.IntegrationGuid, aEventArgs.Status);
    }

    /// <summary>
    /// Each Fire method checks for subscribers first; with none, no args object is built and the
    /// call does nothing.
    /// </summary>
    protected void FireDatasourceAddDataEvent(string aReference, string aIntegrationGuid, List<TDatasourceBulkInsertFileInfo> aBulkInsertFiles)
    {
      if (OnDatasourceAddData != null)
      {
        TDatasourceAddDataEventArgs lEventArgs = new TDatasourceAddDataEventArgs()
        {
          Reference = aReference,
          IntegrationGuid = aIntegrationGuid,
          BulkInsertFiles = aBulkInsertFiles
        };
        OnDatasourceAddData(this, lEventArgs);
      }
    }

    protected void FireDatasourceCancelledEvent(string aReference, string aIntegrationGuid)
    {
      if (OnDatasourceCancelled != null)
      {
        OnDatasourceCancelled(this, new TDatasourceCancelledEventArgs()
        {
          Reference = aReference,
          IntegrationGuid = aIntegrationGuid
        });
      }
    }

    protected void FireDatasourceCancellingEvent(string aReference, string aIntegrationGuid)
    {
      if (OnDatasourceCancelling != null)
      {
        OnDatasourceCancelling(this, new TDatasourceCancellingEventArgs()
        {
          Reference = aReference,
          IntegrationGuid = aIntegrationGuid
        });
      }
    }

    protected void FireDatasourceCompletedEvent(string aReference, string aIntegrationGuid, Int32 aTotalCount)
    {
      if (OnDatasourceCompleted != null)
      {
        OnDatasourceCompleted(this, new TDatasourceCompletedEventArgs()
        {
          Reference = aReference,
          IntegrationGuid = aIntegrationGuid,
          TotalCount = aTotalCount
        });
      }
    }

    protected void FireDatasourceDeleteDataEvent(string aReference, string aIntegrationGuid, HashSet<String> aData)
    {
      if (OnDatasourceDeleteData != null)
      {
        OnDatasourceDeleteData(this, new TDatasourceDeleteDataEventArgs()
        {
          Reference = aReference,
          IntegrationGuid = aIntegrationGuid,
          Data = aData
        });
      }
    }

    protected void FireDatasourceFailedEvent(string aReference, string aIntegrationGuid, string aError, string aUserFriendlyMessage, string aHelpInfo)
    {
      if (OnDatasourceFailed != null)
      {
        OnDatasourceFailed(this, new TDatasourceFailedEventArgs()
        {
          Reference = aReference,
          IntegrationGuid = aIntegrationGuid,
          Error = aError,
          UserFriendlyMessage = aUserFriendlyMessage,
          HelpInfo = aHelpInfo
        });
      }
    }

    /// <summary>
    /// An empty or null reason together with a result means success; a null result with a reason
    /// means failure.
    /// </summary>
    protected void FireDatasourceGetDataResultEvent(string aFerbRequestId, TDatasourceGetDataResult aGetDataResult, string aFailReason)
    {
      if (OnGetDataResult != null)
      {
        OnGetDataResult(this, new TGetDataResultEventArgs()
        {
          FerbRequestId = aFerbRequestId,
          FailReason = aFailReason,
          GetDataResult = aGetDataResult
        });
      }
    }

    protected void FireDatasourceGetInfoResultEvent(string aFerbRequestId, object aGetInfoResult, TErrorMessage aErrorMessage)
    {
      if (OnGetInfoResult != null)
      {
        OnGetInfoResult(this, new TGetInfoResultEventArgs()
        {
          FerbRequestId = aFerbRequestId,
          GetInfoResult = aGetInfoResult,
          ErrorMessage = aErrorMessage
        });
      }
    }

    protected void FireDatasourceProgressInfoEvent(string aReference, string aIntegrationGuid, TDatasourceStatusEnum aStatus, Int32 aInsertCount, Int32? aProgress,
      Int32? aTotalRecords, string aProgressUrl)
    {
      if (OnDatasourceProgressInfo != null)
      {
        OnDatasourceProgressInfo(this, new TDatasourceProgressInfoEventArgs()
        {
          Reference = aReference,
          IntegrationGuid = aIntegrationGuid,
          Status = aStatus,
          InsertCount = aInsertCount,
          Progress = aProgress,
          TotalRecords = aTotalRecords,
          ProgressUrl = aProgressUrl
        });
      }
    }

    protected void FireDatasourcePurgeEvent(string aReference, string aIntegrationGuid)
    {
      if (OnDatasourcePurge != null)
      {
        OnDatasourcePurge(this, new TDatasourceEventArgs()
        {
          Reference = aReference,
          IntegrationGuid = aIntegrationGuid
        });
      }
    }

    protected void FireDatasourceStatusChangedEvent(string aReference, string aIntegrationGuid, TDatasourceStatusEnum aStatus)
    {
      if (OnDatasourceStatusChanged != null)
      {
        OnDatasourceStatusChanged(this, new TDatasourceStatusChangedEventArgs()
        {
          Reference = aReference,
          IntegrationGuid = aIntegrationGuid,
          Status = aStatus
        });
      }
    }

    /// <summary>
    /// Returns "" when nobody subscribes; a subscriber that leaves TenantGuid untouched also yields
    /// "".
    /// </summary>
    protected string FireGetTenantGuidEvent()
    {
      if (OnGetTenantGuid != null)
      {
        TGetTenantGuidEventArgs lEventArgs = new TGetTenantGuidEventArgs()
        {
          TenantGuid = ""
        };

        OnGetTenantGuid(this, lEventArgs);


        return lEventArgs.TenantGuid;
      }


      return "";

    }

    /// <summary>
    /// Every log line from this class and its plugins passes through here, so without an OnLog
    /// subscriber all diagnostics are dropped.
    /// </summary>
    protected void FireLogEvent(TLogLevelEnum aLevel, string aMessage)
    {
      if (OnLog != null)
      {
        OnLog(this, new TLogEventArgs()
        {
          Level = aLevel,
          Message = aMessage
        });
      }
    }

    /// <summary>
    /// Does no setup; Initialize must be called separately before tasks are added.
    /// </summary>
    public TTaskManager()
    {

    }

    /// <summary>
    /// The JSON round trip converts the scheduler task into a TDatasourceSchedulerUpdateTask. It
    /// also gives the worker its own copy, so the purge rewrite of ActionId does not change the
    /// caller's object.
    /// </summary>
    public void AddTaskExport(TSchedulerUpdateTask aSchedulerUpdateTask)
    {
      TDatasourceSchedulerUpdateTask lSchedulerUpdateTask = JsonConvert.DeserializeObject<TDatasourceSchedulerUpdateTask>(JsonConvert.SerializeObject(aSchedulerUpdateTask));
      new Thread(delegate ()
      {
        // A foreground thread keeps the process alive until the export finishes.
        Thread.CurrentThread.IsBackground = false;
        ThreadAddTaskExport(lSchedulerUpdateTask);
      }).Start();
    }

    /// <summary>
    /// Parameters are passed as they are, not copied. The background thread does not keep the
    /// process alive on shutdown.
    /// </summary>
    public void AddTaskGetData(string aFerbRequestId, TFerbGetDataParams aFerbGetDataParams)
    {
      new Thread(delegate ()
      {
        Thread.CurrentThread.IsBackground = true;
        ThreadAddTaskGetData(aFerbRequestId, aFerbGetDataParams);
      }).Start();
    }

    /// <summary>
    /// Same threading as AddTaskGetData; the result comes back only through OnGetInfoResult.
    /// </summary>
    public void AddTaskGetInfo(string aFerbRequestId, TFerbGetInfoParams aFerbGetInfoParams)
    {
      new Thread(delegate ()
      {
        Thread.CurrentThread.IsBackground = true;
        ThreadAddTaskGetInfo(aFerbRequestId, aFerbGetInfoParams);
      }).Start();
    }

    /// <summary>
    /// Calls Cancel on every registered instance whatever its integration, and raises no cancelling
    /// event, unlike CancelTask.
    /// </summary>
    public void CancelAll()
    {
      lock (mCurrentDatasourcesLock)
      {
        foreach (IDatasource lDatasource in mCurrentDatasources)
        {
          lDatasource.Cancel();
        }
      }
    }

    /// <summary>
    /// Several instances can share an integration guid; each match is cancelled and gets its own
    /// cancelling event. A guid with no running instance does nothing.
    /// </summary>
    public void CancelTask(TFerbCancelTasksParams aFerbCancelTasksParams)
    {
      lock (mCurrentDatasourcesLock)
      {
        foreach (IDatasource lDatasource in mCurrentDatasources)
        {
          if (lDatasource.IntegrationGuid == aFerbCancelTasksParams.IntegrationGuid)
          {
            lDatasource.Cancel();
            FireDatasourceCancellingEvent(lDatasource.Reference, lDatasource.IntegrationGuid);
          }
        }
      }
    }

    /// <summary>
    /// Appends to the caller's list without clearing it. First come instances that report Updating,
    /// then every purge in progress, each copied into a new object.
    /// </summary>
    public void FillTasks(List<TCurrentUpdateTask> aCurrentUpdateTasks)
    {
      lock (mCurrentDatasourcesLock)
      {
        foreach (IDatasource lDatasource in mCurrentDatasources)
        {
          if (lDatasource.Updating)
          {
            TCurrentUpdateTask lCurrentUpdateTask = new TCurrentUpdateTask()
            {
              IntegrationGuid = lDatasource.IntegrationGuid,
              UpdateReference = lDatasource.Reference
            };
            aCurrentUpdateTasks.Add(lCurrentUpdateTask);
          }
        }
        foreach (TCurrentUpdateTask lPurgingTask in mCurrentPurgingDatasources)
        {
          TCurrentUpdateTask lCurrentUpdateTask = new TCurrentUpdateTask()
          {
            IntegrationGuid = lPurgingTask.IntegrationGuid,
            UpdateReference = lPurgingTask.UpdateReference
          };
          aCurrentUpdateTasks.Add(lCurrentUpdateTask);
        }
      }
    }

    /// <summary>
    /// Reads config.json from the application base directory and, on any failure, from the folder
    /// of the executing assembly's code base. If both reads or the parse fail, the error is logged
    /// and the configuration list keeps its earlier value.
    /// </summary>
    public void Initialize()
    {
      try
      {
        FireLogEvent(TLogLevelEnum.Trace, "TTaskManager Initialize()");
        string lJson;
        try
        {
          string lFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
          FireLogEvent(TLogLevelEnum.Trace, "TTaskManager config.json CurrentDomainBaseDirectory=" + lFilePath);
          lJson = File.ReadAllText(lFilePath, Encoding.UTF8);
          FireLogEvent(TLogLevelEnum.Trace, "TTaskManager config.json CurrentDomainBaseDirectory read ok");
        }
        catch
        {
          string lFilePath = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "config.json");
          FireLogEvent(TLogLevelEnum.Trace, "TTaskManager config.json AssemblyCodeBase=" + lFilePath);
          lJson = File.ReadAllText(lFilePath, Encoding.UTF8);
          FireLogEvent(TLogLevelEnum.Trace, "TTaskManager config.json AssemblyCodeBase read ok");
        }
        mDatasourceConfigurations = JsonConvert.DeserializeObject<List<TDatasourceConfiguration>>(lJson);
      }
      catch (Exception vException)
      {
        FireLogEvent(TLogLevelEnum.Error, "TTaskManager Initialize() failed: " + vException.Message);
      }

    }

  }
}
