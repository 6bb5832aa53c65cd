using System.Text.Json.Serialization;

namespace RenviNex.Models;

/// <summary>
/// Save mode for the digitally signed output PDF.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
[Obsolete("Use FolderMode and FileNameMode instead.")]
public enum SaveMode
{
    /// <summary>
    /// Serialized by member name; names must stay as they are to read old values.
    /// </summary>
    SameFolder,
    SubFolder,
    CustomDirectory,
    Overwrite
}
