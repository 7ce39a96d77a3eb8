/*
 * Gives datasource classes a shared logging event, filtered by a settable level that defaults to
 * Info; subclasses report through fireLog, which raises the event only when subscribers exist.
 */
using BravaLor.Datasources.RUS2015.Events;
using System;

namespace BravaLor.Datasources.RUS2015.Support
{
    public abstract class DatasourceLogBase
    {
        public event EventHandler<DatasourceLogEventArgs> OnDatasourceLog;

        public DatasourceLogLevel DatasourceLogLevel
        {
            get { return this._loglevel; }
            set { this._loglevel = value; }
        }

        private DatasourceLogLevel _loglevel = DatasourceLogLevel.Info;

        protected void fireLog(DatasourceLogLevel level, String message)
        {
            // A message passes only if its level is numerically at or below the configured level,
            // and its text is prefixed with the concrete subclass name.
            if (OnDatasourceLog != null && this.DatasourceLogLevel >= level) OnDatasourceLog(this, new DatasourceLogEventArgs() { Level = level, Message = this.GetType().Name + "> " + message });
        }

        protected DatasourceLogBase() { }
    }
}
