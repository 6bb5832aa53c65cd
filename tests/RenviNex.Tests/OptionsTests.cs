/*
 * Sets output choices on OptionsViewModel, runs SaveCommand, and reads the settings file back from
 * disk. The file must hold the enums as their names under camelCase keys.
 */
using System.Text.Json.Nodes;
using RenviNex.Models;
using RenviNex.Services;
using RenviNex.Services.Licensing;
using RenviNex.ViewModels;

namespace RenviNex.Tests;

public class OptionsTests
{
    [Fact]
    public void SaveWritesTheOutputChoicesToTheSettingsFile()
    {
        var settings = new SettingsService();
        var licence = new LicenseService(new JwtVerifier(TestTokens.PublicKeyPem), new LicenseApiClient(new HttpClient(new FakeServer())),
            new LicenseStorage(), new FakeHardwareId());
        var options = new OptionsViewModel(new CertificateService(), settings, new LayoutGroupService(), licence)
        {
            FolderMode = FolderMode.SubFolder,
            SubFolderName = "signés",
            FileNameMode = FileNameMode.Prefix,
            FilePrefix = "ok_",
        };
        // Setting properties in the initializer already counts as an unsaved change.
        Assert.True(options.HasChanges);

        options.SaveCommand.Execute(null);

        Assert.False(options.HasChanges);
        // Reads the file itself instead of settings.Current, so the test proves what was written
        // to disk.
        var file = JsonNode.Parse(File.ReadAllText(settings.SettingsFilePath))!;
        Assert.Equal(("SubFolder", "signés", "Prefix", "ok_"), (file["folderMode"]!.GetValue<string>(), file["subFolderName"]!.GetValue<string>(),
            file["fileNameMode"]!.GetValue<string>(), file["filePrefix"]!.GetValue<string>()));
    }
}
