namespace Cloud.General
{
    /// <summary>
    /// The levels are ordered from least to most detail, so each level includes every level above
    /// it.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// only errors
        /// </summary>
        Error,

        /// <summary>
        /// only Warnings and Errors
        /// </summary>
        Warning,

        /// <summary>
        /// only Informational messages, Warnings and Errors
        /// </summary>
        Info,

        /// <summary>
        /// Debug messages included
        /// </summary>
        Debug,

        /// <summary>
        ///  Everything and more (including call stacks)
        /// </summary>
        Trace,
    }
}
