/*
 * Holds the column layout and the records of one portion. The constructor registers five columns
 * in the same order that NumberReplicationDataRecord.AsCommaText writes its fixed fields, with
 * PhoneNumber as the only search field.
 */
using System.Collections.Generic;

namespace BravaLor.Datasources.DelphiComDll.Support
{
    public class NumberReplicationDataRecordSet
    {
        /// <summary>
        /// Protected, so a subclass can append columns after the five defaults.
        /// </summary>
        protected List<NumberReplicationDataColumn> columns = new List<NumberReplicationDataColumn>();
        private List<NumberReplicationDataRecord> records = new List<NumberReplicationDataRecord>();
        public NumberReplicationDataRecordSet()
        {
            columns.Add(new NumberReplicationDataColumn("PhoneNumber", NumberReplicationFieldType.Searchfield));
            columns.Add(new NumberReplicationDataColumn("PhoneLabel", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("Identifier", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("DisplayName", NumberReplicationFieldType.Custom));
            columns.Add(new NumberReplicationDataColumn("Type", NumberReplicationFieldType.Custom));
        }
        public IEnumerable<NumberReplicationDataColumn> Columns
        {
            get
            {
                return columns;
            }
        }
        /// <summary>
        /// Datasource clears and refills this same list for every portion.
        /// </summary>
        public List<NumberReplicationDataRecord> Records
        {
            get
            {
                return records;
            }
            set
            {
                records = value;
            }
        }
    }
}
