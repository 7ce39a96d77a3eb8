/*
 * Result of a data request: settings and field descriptions as JSON strings, records as untyped
 * objects, and a total that stays -1 until set.
 */
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public class DatasourceGetDataResult
    {
        private int totalrecords = -1;
        public string JsonDatasourceSettings { get; set; }
        public string JsonDatasourceFields { get; set; }
        public IEnumerable<object> Data { get; set; }
        public int TotalRecords { get { return totalrecords; } set { totalrecords = value; } }
    }
}
