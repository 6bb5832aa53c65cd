using System.IO;
using RenviNex.Models;

namespace RenviNex.Services;

public static class OutputPathHelper
{
    /// <summary>
    /// Folder: beside the source, its sub-folder SubFolderName, or CustomDirectory (beside the
    /// source while none is chosen). Name: the source's with the suffix or prefix, or its own.
    /// </summary>
    public static string DetermineOutputPath(string sourcePath, AppSettings settings)
    {
        var sourceDir = Path.GetDirectoryName(sourcePath) ?? "";
        var folder = settings.FolderMode switch
        {
            FolderMode.SubFolder => Path.Combine(sourceDir, string.IsNullOrWhiteSpace(settings.SubFolderName) ? "signed" : settings.SubFolderName),
            FolderMode.CustomFolder when !string.IsNullOrWhiteSpace(settings.CustomDirectory) => settings.CustomDirectory,
            _ => sourceDir,
        };

        var name = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath);
        var fileName = settings.FileNameMode switch
        {
            FileNameMode.Suffix => name + (settings.FileSuffix ?? "_signed") + extension,
            FileNameMode.Prefix => (settings.FilePrefix ?? "signed_") + name + extension,
            _ => Path.GetFileName(sourcePath),
        };
        return Path.Combine(folder, fileName);
    }
}
