/*
 * With StringEnumConverter the EnumMember text is written, so DownloadData serializes as
 * "Downloading data" and ReadData as "Reading data". Members are unnumbered, so Initializing is 0
 * and the default, and Idle is 9.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.RUS2015.Support
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DatasourceStatus
    {
        [EnumMember(Value ="Initializing")]Initializing,
        [EnumMember(Value = "Authentication")]Authentication,
        [EnumMember(Value = "Authorization")]Authorization,
        [EnumMember(Value = "Downloading data")]DownloadData,
        [EnumMember(Value = "Reading data")]ReadData,
        [EnumMember(Value = "Processing")]Processing,
        [EnumMember(Value = "Cancelling")]Cancelling,
        [EnumMember(Value = "Cancelled")]Cancelled,
        [EnumMember(Value = "Failed")]Failed,
        [EnumMember(Value = "Idle")]Idle
    }
}
