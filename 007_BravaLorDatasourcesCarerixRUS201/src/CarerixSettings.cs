/*
 * Settings read from the datasource JSON. AuthenticationHeader is computed from SystemName and
 * AccessToken when it is not supplied.
 */
using BravaLor.Datasources.Carerix.RUS2015;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    public class CarerixSettings
    {
        public string SystemName { get; set; }
        public string AccessToken { get; set; }
        public string AuthenticationHeader { get; set; }
    }
}
