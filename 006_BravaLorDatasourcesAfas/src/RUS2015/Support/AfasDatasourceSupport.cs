/*
 * These are request shapes for GetInfo JSON. The base reads only the resource, and the connectors
 * form adds API settings.
 */
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace BravaLor.Datasources.Afas.RUS2015.Support
{
    // AfasGetInfoBase
    public class AfasGetInfoBase
    {
        public AfasGetInfoResource Resource { get; set; }
    }
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AfasGetInfoResource
    {
        /// <summary>
        /// StringEnumConverter matches this member against the JSON string "connectors".
        /// </summary>
        [EnumMember(Value = "connectors")]
        Connectors
    }

    // AfasGetInfoConnectors
    internal class AfasGetInfoConnectors : AfasGetInfoBase
    {
        public AfasAppConnectorApiSettings Settings { get; set; }
    }
}
