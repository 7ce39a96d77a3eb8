/*
 * Declares the dispatch-only COM event interface, whose two methods match the progress and log
 * delegate signatures.
 */
using System;
using System.Runtime.InteropServices;

namespace EWSDatasourceDll
{
    [Guid("A732FC12-D0F5-4F12-A8A1-CA010C823142")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IExchangeWebServicesEvents
    {
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }
}
