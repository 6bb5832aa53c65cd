namespace RenviNex.Models;

/// <summary>
/// Everything the app persists in appsettings.json (camelCase). SaveMode and SignatureTemplateV3
/// are old fields that SettingsService folds into the newer ones when it loads a file.
/// </summary>
public class AppSettings
{
    public AppTheme Theme { get; set; } = AppTheme.System;
    public string? CertificateThumbprint { get; set; }

    public FolderMode FolderMode { get; set; } = FolderMode.SameFolder;
    public FileNameMode FileNameMode { get; set; } = FileNameMode.Suffix;
    public string? SubFolderName { get; set; } = "signed";
    public string? CustomDirectory { get; set; }
    public string? FileSuffix { get; set; } = "_signed";
    public string? FilePrefix { get; set; } = "signed_";
    public bool CloseAfterSigning { get; set; }

#pragma warning disable CS0618 // read only to migrate old files
    public SaveMode SaveMode { get; set; } = SaveMode.SameFolder;
#pragma warning restore CS0618

    public string? LastOpenDirectory { get; set; }
    public string? LastSaveDirectory { get; set; }

    /// <summary>The main window only offers the V3 designer.</summary>
    public bool UseV3Designer { get; set; } = true;
    public SignatureTemplate SignatureTemplate { get; set; } = new();
    public SignatureTemplateV3? SignatureTemplateV3 { get; set; }
    public List<SignatureTemplateV3> Signatures { get; set; } = [];
    public string? DefaultSignatureId { get; set; }
    public string? SignatureImagePath { get; set; }

    public List<string> DismissedUpdateVersions { get; set; } = [];
    public string? LastDeferredUpdateVersion { get; set; }
    public DateTime? LastDeferredUpdateAt { get; set; }
}
