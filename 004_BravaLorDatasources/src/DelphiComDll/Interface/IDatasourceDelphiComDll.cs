using System;
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll.Interface
{
    /// <summary>
    /// The Guid is the COM interface identity; changing it or the member order breaks hosts built
    /// against it.
    /// </summary>
    [ComVisible(true)]
    [Guid("EB47AF43-960D-43B8-B361-EF87FE883491")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDatasourceDelphiComDll
    {
        /// <summary>
        /// Test the Provider - should at least include Source Point Dot Net Version info.
        /// </summary>
        String Test();

        /// <summary>
        /// Configures the backend settings ...
        /// </summary>
        void SetSettings(string aSettings);

        /// <summary>
        /// Get some data.
        /// </summary>
        string RequestData(int aCount);

        /// <summary>
        /// Export data to a file.
        /// </summary>
        bool ExportData(string aFileName);
    }


    /// <summary>
    /// Dispatch-only event interface so a late-bound host can receive progress and log callbacks.
    /// </summary>
    [Guid("E1336E3D-0B3C-41BC-B01F-31C2C12D2909")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IDatasourceDelphiComDllEvents
    {
        /// <summary>
        /// ExportIndex is the position reached so far, RecordCount the total being exported.
        /// </summary>
        void OnProgress(Int32 ExportIndex, Int32 RecordCount);
        void OnLog(string Log);
    }
}
