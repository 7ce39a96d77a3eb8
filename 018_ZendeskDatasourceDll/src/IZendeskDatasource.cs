/*
 * Declares the COM contract of the Zendesk datasource: an IDispatch event interface for progress
 * and log callbacks, a dual interface for its calls, and delegates that match the event
 * signatures.
 */
using System;
using System.Runtime.InteropServices;

namespace ZendeskDatasourceDll
{
    //****************************************
    [Guid("C384607C-B56A-4721-8251-5B1AA14F9D91")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IZendeskDatasourceEvents
    {
        /// <summary>
        /// ZendeskInstance passes -1 as RecordCount while pages are still being read.
        /// </summary>
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }

    //****************************************
    [Guid("18D0E386-361D-4116-9E37-4AD4E3290DBE")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IZendeskDatasource
    {
        bool ExportData(string aFileName);
        string RequestData(int aCount);
        void SetSettings(string aSettings);
        string Test();
    }

    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
    public delegate void LogEventHandler(string Log);
}
