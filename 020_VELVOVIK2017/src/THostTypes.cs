using BravaLor.Datasource2;
using System;

namespace VELVOVIK2017
{
  /// <summary>
  /// Same numbering as TDatasourceLogLevelEnum.
  /// </summary>
  public enum TLogLevelEnum
  {
    Off,
    Error,
    Warning,
    Info,
    Debug,
    Trace
  }

  public class TLogEventArgs : EventArgs
  {
    public TLogLevelEnum Level { get; set; }
    public string Message { get; set; }
  }

  public class TGetTenantGuidEventArgs : EventArgs
  {
    public string TenantGuid { get; set; }
  }

  public class TGetDataResultEventArgs : EventArgs
  {
    public string FerbRequestId { get; set; }
    public string FailReason { get; set; }
    public TDatasourceGetDataResult GetDataResult { get; set; }
  }

  public class TGetInfoResultEventArgs : EventArgs
  {
    public string FerbRequestId { get; set; }
    public object GetInfoResult { get; set; }
    public TErrorMessage ErrorMessage { get; set; }
  }

  public class TErrorMessage
  {
    public int Code { get; set; }
    public string Message { get; set; }
  }

  public class TCurrentUpdateTask
  {
    public string IntegrationGuid { get; set; }
    public string UpdateReference { get; set; }
  }

  public class TFerbGetDataParams
  {
    public string DatasourceType { get; set; }
    public object DatasourceSettings { get; set; }
    public int ReturnSize { get; set; }
  }

  /// <summary>
  /// Request is handed to the datasource's GetInfo as JSON, e.g. {"Resource":"Domains"}.
  /// </summary>
  public class TFerbGetInfoParams
  {
    public string DatasourceType { get; set; }
    public object Request { get; set; }
  }

  public class TFerbCancelTasksParams
  {
    public string IntegrationGuid { get; set; }
  }

  /// <summary>
  /// An export task as the scheduler sends it; TTaskManager turns it into a
  /// TDatasourceSchedulerUpdateTask by a JSON round trip, so the property names are the same.
  /// </summary>
  public class TSchedulerUpdateTask
  {
    public string UpdateReference { get; set; }
    public string DatasourceType { get; set; }
    public string IntegrationGuid { get; set; }
    public TDatasourceSchedulerAction ActionId { get; set; }
    public string ProgressUrl { get; set; }
    public object DatasourceSettings { get; set; }
  }
}
