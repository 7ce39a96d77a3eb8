/*
 * Event data carrying a sequence of hash strings, plus tenant and reference identifiers.
 */
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceDeleteHashesEventArgs : DatasourceHashEventArgs
    {
        public IEnumerable<string> Hashes { get; set; }
    }
}
