/*
 * Describes a replication field by identifier, label and type, and the type serializes as its
 * EnumMember text, for example PhoneNumber as "Phone number".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.RUS2015.Support
{
    /// <summary>
    /// This is not the DelphiComDll enum of the same name, which uses character codes.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum NumberReplicationFieldType {
        [EnumMember(Value = "Custom field")]
        Custom,
        [EnumMember(Value = "Phone number")]
        PhoneNumber,
        [EnumMember(Value = "Destination")]
        Destination
    }

    public class NumberReplicationField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public NumberReplicationFieldType FieldType { get; set; }
    }
}
