/*
 * Dispatch-only COM event interface that clients sink to receive progress counts and log lines.
 */
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.Interface
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("E1336E3D-0B3C-41BC-B01F-31C2C12D2909")]
    public interface IDatasourceDelphiComDllEvents
    {
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }
}
