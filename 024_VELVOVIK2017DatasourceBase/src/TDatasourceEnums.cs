namespace BravaLor.Datasource2
{
  /// <summary>
  /// Same numbering as TLogLevelEnum of the host and DatasourceLogLevel of RUS2015. The datasources
  /// spell the levels in several ways; each spelling after Trace is an alias of one level.
  /// </summary>
  public enum TDatasourceLogLevelEnum
  {
    Off = 0,
    Error = 1,
    Warning = 2,
    Info = 3,
    Debug = 4,
    Trace = 5,
    Log_ERROR = Error,
    logError = Error,
    error = Error,
    logWarning = Warning,
    Log_EVENT = Info,
    info = Info,
    debug = Debug,
    logDump = Trace
  }

  /// <summary>
  /// Kind of a datasource field. Each spelling after Country is an alias of one kind.
  /// </summary>
  public enum TDatasourceFieldTypeEnum
  {
    String,
    Int,
    Name,
    Phone,
    Uri,
    EmailAddress,
    Address,
    City,
    Company,
    Country,
    FieldString = String,
    FieldTextLine = String,
    fieldTypeString = String,
    datasource_string = String,
    ds_displayname = Name,
    FieldPhone = Phone,
    phone = Phone,
    fieldTypeTelephoneNumber = Phone,
    fieldTypePhoneList = Phone,
    ds_phonenumber = Phone,
    FieldURL = Uri,
    uri = Uri,
    fieldTypeURI = Uri,
    datasource_uri = Uri,
    ds_email = EmailAddress,
    ds_address = Address,
    ds_city = City,
    ds_organization = Company,
    ds_country = Country
  }

  /// <summary>
  /// State of a task as reported by OnProgressInfo and OnStatusChanged.
  /// </summary>
  public enum TDatasourceStatusEnum
  {
    Queued,
    Import,
    Completed,
    Failed,
    Cancelled
  }

  /// <summary>
  /// What the scheduler asks of an export; the purge variants rebuild from scratch (full import).
  /// </summary>
  public enum TDatasourceSchedulerAction
  {
    DataExport,
    InfoExport,
    PurgeDataExport,
    PurgeInfoExport
  }
}
