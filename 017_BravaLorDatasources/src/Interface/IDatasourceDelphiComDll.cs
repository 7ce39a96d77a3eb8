/*
 * Dual COM interface, usable through early and late binding, for configuring, testing, previewing
 * and exporting a datasource.
 */
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.Interface
{
    [ComVisible(true)]
    [Guid("EB47AF43-960D-43B8-B361-EF87FE883491")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDatasourceDelphiComDll
    {
        bool ExportData(string aFileName);
        string RequestData(int aCount);
        void SetSettings(string aSettings);
        string Test();
    }
}
