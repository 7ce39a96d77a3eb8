/*
 * Base class for endpoints that fetch replication data in portions, as number records or as JSON
 * strings, with HasNext telling callers whether more remain. Log and progress go through the same
 * filtering as Datasource: fireLog drops messages above LogLevel or without a handler and prefixes
 * the runtime type name.
 */
using BravaLor.Datasources.Support;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources
{
    public abstract class DatasourceEndpoint
    {
        private LogLevel _loglevel = LogLevel.Info;

        public LogLevel LogLevel
        {
            get { return _loglevel; }
            set { _loglevel = value; }
        }

        public delegate void EndpointLogEventHandler(LogLevel Level, string LogMessage);
        public event EndpointLogEventHandler OnLog;

        public delegate void EndpointProgressEventHandler(string Info, int Progress, int Target);
        public event EndpointProgressEventHandler OnProgress;

        protected void fireProgress(string info, int progress, int target)
        {
            if (OnProgress != null)
            {
                OnProgress(info, progress, target);
            }

            if (LogLevel >= LogLevel.Trace)
            {
                // Unlike Datasource, the trace entry repeats info, progress and target in full.
                fireLog(LogLevel.Trace, "Fired Progress info: \"" + info + "\", progress:" + progress + ",  target:" + target);
            }
        }

        protected void fireLog(LogLevel level, string message)
        {
            if (OnLog != null)
            {
                if (LogLevel >= level)
                {
                    OnLog(level, this.GetType().Name + "> " + message);
                }
            }
        }

        /// <summary>
        /// Portion is the requested number of items; derived endpoints decide how many they return.
        /// </summary>
        public abstract IEnumerable<NumberReplicationDataRecord> GetNextNumberReplicationData(int Portion);
        public abstract IEnumerable<string> GetNextJsonReplicationData(int Portion);

        public abstract bool HasNext { get; }
    }
}
