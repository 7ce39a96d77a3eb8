/*
 * Verbosity levels ordered from Off (0) to Trace (5).
 */
namespace BravaLor.Datasources.Support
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
