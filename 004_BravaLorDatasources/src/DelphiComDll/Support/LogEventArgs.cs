/*
 * Carries a log level and message for an EventArgs-based log event; neither changes after
 * construction.
 */
using System;

namespace BravaLor.Datasources.DelphiComDll.Support
{
    public class LogEventArgs : EventArgs
    {
        private readonly LogLevel _level;
        public string Message { get; private set; }
        public LogLevel Level { get { return _level; } }
        public LogEventArgs(LogLevel level, string message)
        {
            _level = level;
            Message = message;
        }
    }
}
