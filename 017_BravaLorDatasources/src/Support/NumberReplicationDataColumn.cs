/*
 * Pairs a column name with its replication field type for use in header lines.
 */
namespace BravaLor.Datasources.Support
{
    public class NumberReplicationDataColumn
    {
        public string ColumnName { get; set; }

        public NumberReplicationFieldType FieldType { get; set; }

        public NumberReplicationDataColumn(string columnName, NumberReplicationFieldType fieldType)
        {
            ColumnName = columnName;
            FieldType = fieldType;
        }
    }
}
