using System.Collections.Generic;

namespace BravaLor.Datasource2
{
  /// <summary>
  /// One entry of config.json: the datasource type the tasks name (Reference), and the DLL
  /// (relative to the Datasources folder) and class that serve it.
  /// </summary>
  public class TDatasourceConfiguration
  {
    public string Reference { get; set; }
    public bool Legacy { get; set; }
    public string RelativeFilePath { get; set; }
    public string Class { get; set; }
    public int? PortionSize { get; set; }
  }

  /// <summary>
  /// An export task; DatasourceSettings is the datasource's settings object.
  /// </summary>
  public class TDatasourceSchedulerUpdateTask
  {
    public string UpdateReference { get; set; }
    public string DatasourceType { get; set; }
    public string IntegrationGuid { get; set; }
    public TDatasourceSchedulerAction ActionId { get; set; }
    public string ProgressUrl { get; set; }
    public object DatasourceSettings { get; set; }

    /// <summary>
    /// A purge rebuilds from scratch: every row is new, no stored hash counts.
    /// </summary>
    public bool FullImport
    {
      get { return ActionId == TDatasourceSchedulerAction.PurgeDataExport || ActionId == TDatasourceSchedulerAction.PurgeInfoExport; }
    }
  }

  public class TDatasourceDataPreviewRequest
  {
    public string Reference { get; set; }
    public string JsonDatasourceSettings { get; set; }
    public int PortionSize { get; set; }
    public int RequestSize { get; set; }
  }

  /// <summary>
  /// Like RUS2015's DatasourceGetDataResult: the settings and fields as JSON text, the rows, and
  /// the total (null when unknown).
  /// </summary>
  public class TDatasourceGetDataResult
  {
    public string JsonDatasourceSettings { get; set; }
    public string JsonDatasourceFields { get; set; }
    public IEnumerable<object> Data { get; set; }
    public int? TotalRecords { get; set; }
  }

  /// <summary>
  /// A tab-separated file of new rows (the row hash first, then the field values) for the
  /// receiver to bulk-insert.
  /// </summary>
  public class TDatasourceBulkInsertFileInfo
  {
    public string FilePath { get; set; }
    public int RecordCount { get; set; }
  }

  public class TDatasourceField
  {
    public string Identifier { get; set; }
    public string FieldLabel { get; set; }
    public TDatasourceFieldTypeEnum FieldType { get; set; }
    public bool Disabled { get; set; }
  }
}
