/*
 * Event data type that adds no members to DatasourceEventArgs.
 */
namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceGetInfoEventArgs : DatasourceEventArgs
    {
    }
}
