namespace BravaLor.Datasource2
{
  /// <summary>
  /// What TTaskManager calls on a datasource. The events (OnAddData, OnCancelled, OnCompleted,
  /// OnDeleteData, OnFailed, OnLog, OnProgressInfo, OnStatusChanged) are public on the class.
  /// </summary>
  public interface IDatasource
  {
    TDatasourceGetDataResult GetData(TDatasourceDataPreviewRequest aRequest);
    object GetInfo(string aJsonRequest);
    void Export(TDatasourceSchedulerUpdateTask aSchedulerUpdateTask, int aPortionSize);
    void Cancel();
    string IntegrationGuid { get; }
    string Reference { get; }
    bool Updating { get; }
  }
}
