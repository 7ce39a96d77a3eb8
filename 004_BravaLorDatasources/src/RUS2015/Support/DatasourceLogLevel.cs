namespace BravaLor.Datasources.RUS2015.Support
{
    /// <summary>
    /// Same numbering as LogLevel in the COM library, so values can be cast between the two.
    /// </summary>
    public enum DatasourceLogLevel
    {
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Trace = 5,
        // Other names the connectors use for the same levels.
        Normal = Info,
        Verbose = Trace,
        Benchmark = Trace
    }
}
