using System.Text.Json.Serialization;

namespace RenviNex.Models;

/// <summary>
/// Horizontal alignment of the text block on the PDF stamp.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SignatureTextAlignment
{
    /// <summary>
    /// Serialized by member name, so renaming a member breaks stored values.
    /// </summary>
    Left,
    Center,
    Right
}
