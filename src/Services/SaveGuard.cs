/*
 * Decides before signing whether a save may go ahead, and returns a record whose Reason says what
 * blocks it, with a full French message and a short label. The checks run in a fixed order: the
 * source exists, the source is unchanged, then the output can be written. The first failure wins,
 * so a missing source is reported even when the output is also locked. BuildCopyPath gives an
 * alternative name beside the source.
 */
using System.IO;
using RenviNex.Models;

namespace RenviNex.Services;

public sealed record SaveGuardResult(SaveBlockReason Reason, string Message, string ShortReason)
{
    public bool CanSave => Reason == SaveBlockReason.None;
    /// <summary>
    /// Groups the two reasons where the source, not the destination, is at fault.
    /// </summary>
    public bool IsSourceProblem => Reason is SaveBlockReason.SourceMissing or SaveBlockReason.SourceChanged;
}

/// <summary>Checks, before signing, that the source is still the one opened and that the output can be written.</summary>
public static class SaveGuard
{
    public static SaveGuardResult Evaluate(string sourcePath, SourceFingerprint? fingerprint, string outputPath)
    {
        if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            return new(SaveBlockReason.SourceMissing, $"Le fichier source est introuvable :\n{sourcePath}", "source introuvable");

        // A null fingerprint skips this check; otherwise a fresh capture of the source is compared
        // with != against the given one.
        if (fingerprint != null && SourceFingerprint.Capture(sourcePath) != fingerprint)
            return new(SaveBlockReason.SourceChanged,
                $"Le fichier « {Path.GetFileName(sourcePath)} » a été modifié depuis son ouverture.\nFermez-le puis rouvrez-le avant de signer.",
                "source modifiée");

        try
        {
            if (File.Exists(outputPath))
            {
                if (File.GetAttributes(outputPath).HasFlag(FileAttributes.ReadOnly))
                    return new(SaveBlockReason.OutputReadOnlyAttr,
                        $"Le fichier « {Path.GetFileName(outputPath)} » est en lecture seule.", "destination en lecture seule");
                // Opening the existing output for read-write with no sharing throws when another
                // process holds it, which the catches below turn into a reason; the stream is
                // closed at once.
                using var _ = new FileStream(outputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            else if (Path.GetDirectoryName(outputPath) is { Length: > 0 } dir && Directory.Exists(dir))
            {
                // For a new output, a GUID-named temporary file is created in the target folder to
                // test write access and is deleted on close; CreateNew never overwrites a file.
                // When the path has no folder or the folder is missing, no probe runs and the save
                // is allowed.
                using var _ = new FileStream(Path.Combine(dir, $".{Guid.NewGuid():N}.tmp"), FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
        }
        catch (UnauthorizedAccessException)
        {
            return new(SaveBlockReason.OutputAccessDenied,
                $"L'accès en écriture est refusé pour :\n{outputPath}", "accès refusé");
        }
        catch (IOException)
        {
            // Any other IOException, including a sharing violation, is reported as a locked file.
            return new(SaveBlockReason.OutputLocked,
                $"Le fichier « {Path.GetFileName(outputPath)} » est ouvert dans une autre application.\nFermez-le puis réessayez.",
                "fichier verrouillé");
        }

        return new(SaveBlockReason.None, "", "");
    }

    /// <summary>The first free "name (1).pdf", "name (2).pdf"... beside the source.</summary>
    public static string BuildCopyPath(string sourcePath)
    {
        var dir = Path.GetDirectoryName(sourcePath) ?? "";
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath);
        // No upper bound: with "a (1).pdf" present and "a (2).pdf" absent, the result is "a
        // (2).pdf". Only existence at this moment is checked.
        for (int i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
}
