/*
 * Event data pairing a log level with a message; both are set once by the constructor and are
 * read-only to handlers.
 */
using System;

namespace Cloud.General
{
    public class LogEventArgs : EventArgs
    {
        private readonly LogLevel _level;

        public LogEventArgs(LogLevel level, string message)
            : base()
        {
            _level = level;
            this.Message = message;
        }

        public string Message { get; private set; }

        public LogLevel Level
        {
            get { return _level; }
        }




    }
}
