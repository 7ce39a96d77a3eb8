using System;
using System.Collections.Generic;

namespace BravaLor.Datasource2
{
  /// <summary>
  /// Until the RUS2015 core (004) builds, a legacy entry of config.json cannot be loaded; this
  /// gives way to TDatasourceLegacy.cs then.
  /// </summary>
  public class TDatasourceLegacy : IDatasource
  {
    public event EventHandler<TDatasourceAddDataEventArgs> OnAddData;
    public event EventHandler<TDatasourceCancelledEventArgs> OnCancelled;
    public event EventHandler<TDatasourceCompletedEventArgs> OnCompleted;
    public event EventHandler<TDatasourceDeleteDataEventArgs> OnDeleteData;
    public event EventHandler<TDatasourceFailedEventArgs> OnFailed;
    public event EventHandler<TDatasourceLogEventArgs> OnLog;
    public event EventHandler<TDatasourceProgressInfoEventArgs> OnProgressInfo;
    public event EventHandler<TDatasourceStatusChangedEventArgs> OnStatusChanged;

    public TDatasourceLegacy(TDatasourceConfiguration aConfiguration, string aTenantGuid, string aDatasourcesFolder)
    {
      throw new NotSupportedException("Legacy datasources need the RUS2015 core, which is not in the build yet.");
    }

    public string IntegrationGuid { get { return null; } }
    public string Reference { get { return null; } }
    public bool Updating { get { return false; } }
    public TDatasourceGetDataResult GetData(TDatasourceDataPreviewRequest aRequest) { return null; }
    public object GetInfo(string aJsonRequest) { return null; }
    public void Export(TDatasourceSchedulerUpdateTask aSchedulerUpdateTask, int aPortionSize) { }
    public void Cancel() { }
  }
}
