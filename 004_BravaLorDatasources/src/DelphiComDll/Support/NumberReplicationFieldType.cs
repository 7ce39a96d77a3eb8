/*
 * Each member's underlying integer is its character code, so Custom is 67.
 */
namespace BravaLor.Datasources.DelphiComDll.Support
{
    public enum NumberReplicationFieldType
    {
        Custom = 'C',
        Searchfield = 'S'
    }
}
