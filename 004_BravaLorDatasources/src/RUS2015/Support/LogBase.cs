using BravaLor.Datasources.RUS2015.Events;
using System;

namespace BravaLor.Datasources.RUS2015.Support
{
    /// <summary>
    /// DatasourceLogBase under the names that the connectors and API helpers use: OnLog and
    /// LogLevel stand for OnDatasourceLog and DatasourceLogLevel; fireLog is inherited.
    /// </summary>
    public abstract class LogBase : DatasourceLogBase
    {
        public event EventHandler<DatasourceLogEventArgs> OnLog
        {
            add { OnDatasourceLog += value; }
            remove { OnDatasourceLog -= value; }
        }

        public DatasourceLogLevel LogLevel
        {
            get { return DatasourceLogLevel; }
            set { DatasourceLogLevel = value; }
        }
    }
}
