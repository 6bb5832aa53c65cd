/*
 * Tests the settings file: creation with defaults, migration of old keys, and moving the file
 * through a pointer file. ResetDefaultFolder removes both files under the redirected app-data
 * folder, so each test starts without them.
 */
using System.Text.Json.Nodes;
using RenviNex.Models;
using RenviNex.Services;

namespace RenviNex.Tests;

public class SettingsServiceTests
{
    private static string DefaultFile => Path.Combine(TestEnvironment.AppData, "RenviNex", "appsettings.json");
    private static string PointerFile => Path.Combine(TestEnvironment.AppData, "RenviNex", "settings_location.txt");

    private static void ResetDefaultFolder()
    {
        // File.Delete does nothing for a missing file but throws if the folder is missing, so the
        // folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultFile)!);
        File.Delete(PointerFile);
        File.Delete(DefaultFile);
    }

    [Fact]
    public void MissingFileIsCreatedWithDefaults()
    {
        ResetDefaultFolder();
        var settings = new SettingsService().Current;

        Assert.True(File.Exists(DefaultFile));
        Assert.Equal(FolderMode.SameFolder, settings.FolderMode);
        Assert.Equal(FileNameMode.Suffix, settings.FileNameMode);
        Assert.Equal("_signed", settings.FileSuffix);
        Assert.True(settings.UseV3Designer);
        Assert.Empty(settings.Signatures);
    }

    [Fact]
    public void OldSaveModeAndSingleTemplateAreMigratedAndWrittenBack()
    {
        ResetDefaultFolder();
        // An old-format file: a saveMode key and a single template with an empty name.
        File.WriteAllText(DefaultFile, """
            { "saveMode": "SubFolder", "signatureTemplateV3": { "id": "old-one", "name": "", "canvasWidth": 300, "canvasHeight": 100 } }
            """);

        var settings = new SettingsService().Current;

        Assert.Equal(FolderMode.SubFolder, settings.FolderMode);
        var migrated = Assert.Single(settings.Signatures);
        Assert.Equal("old-one", migrated.Id);
        // The empty name is replaced by the default name "Ma signature".
        Assert.Equal("Ma signature", migrated.Name);
        Assert.Equal("old-one", settings.DefaultSignatureId);
        Assert.Null(settings.SignatureTemplateV3);

        var written = JsonNode.Parse(File.ReadAllText(DefaultFile))!;
        Assert.Equal("SubFolder", written["folderMode"]!.GetValue<string>());
        // The old key is still written, reset to "SameFolder", while folderMode holds the migrated
        // value.
        Assert.Equal("SameFolder", written["saveMode"]!.GetValue<string>());
        Assert.Null(written["signatureTemplateV3"]);
        Assert.Equal("old-one", written["signatures"]![0]!["id"]!.GetValue<string>());
    }

    [Fact]
    public void ChangedDirectoryIsFoundAgainThroughThePointerFile()
    {
        ResetDefaultFolder();
        var service = new SettingsService();
        var settings = service.Current;
        settings.CertificateThumbprint = "ABC123";
        service.Save(settings);

        var newFolder = TestEnvironment.NewFolder();
        service.ChangeSettingsDirectory(newFolder);

        var movedFile = Path.Combine(newFolder, "appsettings.json");
        Assert.Equal(movedFile, service.SettingsFilePath);
        Assert.True(File.Exists(movedFile));
        // A new service finds the moved file through the pointer file and reads the saved
        // thumbprint back.
        var reopened = new SettingsService();
        Assert.Equal(movedFile, reopened.SettingsFilePath);
        Assert.Equal("ABC123", reopened.Current.CertificateThumbprint);
        // Cleans up so later tests do not follow the pointer into this folder.
        ResetDefaultFolder();
    }
}
