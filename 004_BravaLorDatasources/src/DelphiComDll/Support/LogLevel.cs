/*
 * Orders logging levels by number, from Off at zero up to Trace at five.
 */
namespace BravaLor.Datasources.DelphiComDll.Support
{
    public enum LogLevel
    {
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Trace = 5
    }
}
