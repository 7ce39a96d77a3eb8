/*
 * Failure event data holding a raw error, a user-facing message and help text.
 */
namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceFailedEventArgs : DatasourceEventArgs
    {
        public string Error { get; set; }
        public string UserFriendlyMessage { get; set; }
        public string HelpInfo { get; set; }
    }
}
