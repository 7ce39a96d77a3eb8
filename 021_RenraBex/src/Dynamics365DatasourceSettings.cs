/*
 * Groups five settable string values for a Dynamics 365 data source.
 */
namespace RenraBex
{
    public class Dynamics365DatasourceSettings
    {
        /// <summary>
        /// Every property starts as an empty string, never null, until a caller sets it.
        /// </summary>
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string ServiceUrl { get; set; } = "";
        public string PopupDomainUri { get; set; } = "";
        public string DatasourceVersion { get; set; } = "";
    }
}
