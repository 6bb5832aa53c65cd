using System.Text.Json.Serialization;

namespace RenviNex.Models;

/// <summary>
/// Where the signed output is written.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FolderMode
{
    /// <summary>Output beside the source file</summary>
    SameFolder,
    /// <summary>Output into a subfolder beside the source file</summary>
    SubFolder,
    /// <summary>Output into a user-chosen custom folder</summary>
    CustomFolder
}
