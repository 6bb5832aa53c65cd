using System.Text.Json.Serialization;

namespace RenviNex.Models;

/// <summary>
/// How the signature image is arranged relative to the text (name + reason + contact) on the PDF stamp.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SignatureImageLayout
{
    /// <summary>Image on the left, text on the right.</summary>
    Left,
    /// <summary>Image on the right, text on the left.</summary>
    Right,
    /// <summary>Image on top, text below.</summary>
    Top,
    /// <summary>Image below, text on top.</summary>
    Bottom,
    /// <summary>Text only — no image.</summary>
    None
}
