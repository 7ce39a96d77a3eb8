/*
 * Declares the COM-visible contract of the export component, its dispatch event interface for COM
 * clients, and the delegates used for progress and log events.
 */
using System;
using System.Runtime.InteropServices;

namespace DynamicsCRMDatasourceDll
{
    [ComVisible(true)]
    [Guid("DEBEB12B-A856-4E30-A8DF-7D15AB214BA8")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDynamicsCRMSdk
    {
        bool Connected { get; }
        int ExportIndex { get; }
        int RecordCount { get; }
        bool ExportData(string aFileName);
        string RequestData(int aCount);
        void SetSettings(string aSettings);
        string Test();
    }

    [ComVisible(true)]
    [Guid("6B23EA32-EBBD-47A3-B2D7-AC4B8E61EFB2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDynamicsCRMSdkEvents
    {
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }

    /// <summary>
    /// DynamicsCRMSdkInstance passes its running row count and the summed entity total to this
    /// delegate.
    /// </summary>
    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
    public delegate void LogEventHandler(string Log);
}
