/*
 * Describes one output column: a name written in export and preview headers, and a field type that
 * the preview header writes as one character.
 */
namespace BravaLor.Datasources.DelphiComDll.Support
{
    public class NumberReplicationDataColumn
    {
        public string ColumnName
        {
            get;
            set;
        }
        public NumberReplicationFieldType FieldType
        {
            get;
            set;
        }
        public NumberReplicationDataColumn(string columnName, NumberReplicationFieldType fieldType)
        {
            ColumnName = columnName;
            FieldType = fieldType;
        }
    }
}
