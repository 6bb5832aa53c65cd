using System.Text.Json.Serialization;

namespace RenviNex.Models;

/// <summary>
/// How the output file name is derived from the source name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FileNameMode
{
    /// <summary>{source}_signed</summary>
    Suffix,
    /// <summary>signed_{source}</summary>
    Prefix,
    /// <summary>Same file name as the source</summary>
    Overwrite
}
