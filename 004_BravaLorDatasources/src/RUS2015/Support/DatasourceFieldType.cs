/*
 * Field kinds a datasource field can have. StringEnumConverter makes Json.NET write each value as
 * text instead of its number, and the EnumMember values give that exact text, so PhoneNumber
 * serializes as "Phone number".
 */
namespace BravaLor.Datasources.RUS2015.Support
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    [JsonConverter(typeof(StringEnumConverter))]
    public enum DatasourceFieldType
    {
        [EnumMember(Value = "Custom field")]
        Custom,
        [EnumMember(Value = "Name")]
        Name,
        [EnumMember(Value = "Phone number")]
        PhoneNumber,
        [EnumMember(Value = "Destination")]
        Destination,
        [EnumMember(Value = "Address")]
        Address,
        [EnumMember(Value = "City")]
        City,
        [EnumMember(Value = "Country")]
        Country,
        [EnumMember(Value = "Email")]
        Email,
        [EnumMember(Value = "Url")]
        Url
    }
}
