/*
 * Declares the dual COM interface for the data source, with connection state, progress counters,
 * and export, request, settings and test methods, plus the log and progress delegates.
 */
using System;
using System.Runtime.InteropServices;

namespace EWSDatasourceDll
{
    [Guid("328373B4-B325-4589-98A9-4BF133D4A8EE")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IExchangeWebServices
    {
        //
        // Properties
        //
        bool Connected { get; }
        int ExportIndex { get; }
        int RecordCount { get; }
        //
        // Methods
        //
        bool ExportData(string aFileName);

        string RequestData(int aCount);

        void SetSettings(string aSettings);

        string Test();

    }
    public delegate void LogEventHandler(string Log);
    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
}
