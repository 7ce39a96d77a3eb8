/*
 * COM contract of a datasource component. The dual interface carries the calls and read-only state
 * that a host uses, and the dispatch-only interface carries the OnProgress and OnLog callbacks
 * that the component raises back. The two delegates have the same signatures as those callbacks.
 */
using System.Runtime.InteropServices;

namespace AfasProfit2014DatasourceDll
{
    /// <summary>
    /// Dispatch-only, so the host receives the events by late binding through IDispatch.
    /// </summary>
    [Guid("FB3C7C60-5B11-4FBD-AB8E-13C8A20DA96E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IAfasProfit2014ApiEvents
    {
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }

    [Guid("F5D2EF71-460F-45D4-8BEE-D4ABE7EA3861")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAfasProfit2014Api
    {
        bool Connected { get; }
        int ExportIndex { get; }
        int RecordCount { get; }
        bool ExportData(string aFileName);
        string RequestData(int aCount);
        void SetSettings(string aSettings);
        string Test();
    }

    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
    public delegate void LogEventHandler(string Log);
}
