/*
 * Field kinds whose underlying values are the character codes of 'C' and 'S'.
 */
namespace BravaLor.Datasources.Support
{
    public enum NumberReplicationFieldType
    {
        Custom = 'C',
        Searchfield = 'S'
    }
}
