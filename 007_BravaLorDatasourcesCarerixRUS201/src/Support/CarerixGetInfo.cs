/*
 * A GetInfo request. Resource is read from JSON as "info" or "authenticationheader" through
 * StringEnumConverter and the EnumMember values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.Carerix.RUS2015.Support
{
    public class CarerixGetInfo
    {
        public CarerixGetInfoResource Resource { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CarerixGetInfoResource
    {
        [EnumMember(Value = "info")]
        Info,

        [EnumMember(Value = "authenticationheader")]
        AuthenticationHeader
    }
}
