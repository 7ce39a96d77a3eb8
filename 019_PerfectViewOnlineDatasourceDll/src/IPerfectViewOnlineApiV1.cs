/*
 * Declares the COM contract of the PerfectView Online datasource: an IDispatch event interface, a
 * dual interface for its calls, and delegates that match the two event signatures.
 */
using System;
using System.Runtime.InteropServices;

namespace PerfectViewOnlineDatasourceDll
{
    //****************************************
    [Guid("7CB6B4EE-9BE8-441D-8DAA-9775AD944859")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IPerfectViewOnlineApiV1Events
    {
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }

    //****************************************
    [Guid("B5C4742D-457D-4728-8F8F-0A7E902CC053")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPerfectViewOnlineApiV1
    {
        /// <summary>
        /// Because the interface is dual, callers can reach these members either early-bound
        /// through the vtable or late-bound through IDispatch.
        /// </summary>
        bool ExportData(string aFileName);
        string RequestData(int aCount);
        void SetSettings(string aSettings);
        string Test();
    }

    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
    public delegate void LogEventHandler(string Log);
}
