/*
 * Lists five import states, from skipped or queued through completed or failed.
 */
namespace VELVOVIK2017DatasourceFuse5 {
  public enum TImportState {
    Skip,
    Queued,
    Busy,
    Completed,
    Failed,
  }
}
