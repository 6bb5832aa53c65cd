using RenviNex.Models;

namespace RenviNex.Services;

/// <summary>
/// Interface for the application settings persistence service.
/// </summary>
public interface ISettingsService
{
    AppSettings Load();
    void Save(AppSettings settings);
    /// <summary>
    /// Read-only here; replacing the settings goes through Save.
    /// </summary>
    AppSettings Current { get; }

    /// <summary>Full path of the settings file.</summary>
    string SettingsFilePath { get; }

    /// <summary>
    /// Changes the settings directory to <paramref name="newFolderPath"/>.
    /// </summary>
    void ChangeSettingsDirectory(string newFolderPath);
}
