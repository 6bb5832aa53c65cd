/*
 * Left, center or right paragraph alignment, written to JSON as names.
 */
using System.Text.Json.Serialization;

namespace RenviNex.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ParagraphAlign
{
    Left,
    Center,
    Right
}
