/*
 * A portion of replication records plus a fixed column description. The six columns are created in
 * the constructor in the same order that NumberReplicationDataRecord.AsCommaText writes its
 * fields. Datasource reads Columns for header lines and Records for data lines.
 */
using System.Collections.Generic;

namespace BravaLor.Datasources.Support
{
    public class NumberReplicationDataRecordSet
    {
        List<NumberReplicationDataColumn> columns = new List<NumberReplicationDataColumn>();

        public List<NumberReplicationDataRecord> Records = new List<NumberReplicationDataRecord>();

        public NumberReplicationDataRecordSet()
        {
            // Only PhoneNumber is marked Searchfield; the other five columns are Custom.
            columns.Add(new NumberReplicationDataColumn("PhoneNumber", NumberReplicationFieldType.Searchfield));
            columns.Add(new NumberReplicationDataColumn("PhoneLabel", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("Identifier", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("DisplayName", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("Type", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("PopUpUri", NumberReplicationFieldType.Custom));

        }

        public IEnumerable<NumberReplicationDataColumn> Columns { get { return columns; } }
    }
}
