using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using RenviNex.Models;

namespace RenviNex.Services
{
    /// <summary>
    /// File-based settings service with ability to relocate the settings file
    /// </summary>
    public class SettingsService : ISettingsService
    {
        internal static readonly string DefaultAppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenviNex");
        /// <summary>
        /// The pointer file always stays in the default folder, so the relocated settings file can
        /// still be found at startup without knowing where it lives.
        /// </summary>
        private static readonly string PointerFile = Path.Combine(DefaultAppDataDir, "settings_location.txt");

        private readonly JsonSerializerOptions _jsonOptions;
        private AppSettings? _currentSettings;
        private string _settingsFilePath;

        /// <summary>
        /// Custom path to the settings file, allowing it to be relocated from the default AppData location
        /// </summary>
        public string SettingsFilePath
        {
            get { return _settingsFilePath; }
        }

        public SettingsService()
        {
            Directory.CreateDirectory(DefaultAppDataDir);

            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            // The path is resolved once here. A later ChangeSettingsDirectory only updates the
            // field and does not call this again.
            _settingsFilePath = ResolveSettingsFilePath();
        }

        private static string ResolveSettingsFilePath()
        {
            // If the pointer names a folder that no longer exists, or is blank, this falls back to
            // the default location rather than failing.
            if (File.Exists(PointerFile))
            {
                var overrideDir = File.ReadAllText(PointerFile).Trim();
                if (!string.IsNullOrWhiteSpace(overrideDir) && Directory.Exists(overrideDir))
                {
                    return Path.Combine(overrideDir, "appsettings.json");
                }
            }

            return Path.Combine(DefaultAppDataDir, "appsettings.json");
        }

        public AppSettings Current
        {
            // Loads lazily on first access. Load and Save both replace the cached instance, so
            // callers always see the last one written or read.
            get { return _currentSettings ?? (_currentSettings = Load()); }
        }

        /// <summary>
        /// Loads settings from the JSON file into <see cref="_currentSettings"/> and returns the loaded instance
        /// </summary>
        public AppSettings Load()
        {
            // Check if file exists
            if (!File.Exists(_settingsFilePath))
            {
                // A missing file is created with defaults straight away, so the next start reads a
                // real file.
                _currentSettings = new AppSettings();
                Save(_currentSettings);
                return _currentSettings;
            }

            try
            {
                var json = File.ReadAllText(_settingsFilePath);
                // The literal "null" deserializes to null and is treated like a missing file, but
                // it is not rewritten unless a migration below changes something.
                _currentSettings = JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions) ?? new AppSettings();
            }
            catch (JsonException)
            {
                // If file is corrupted, create and save new settings
                _currentSettings = new AppSettings();
                // Only JsonException is handled here. IO and permission errors still propagate to
                // the caller.
                Save(_currentSettings);
            }

            // The old SaveMode is folded into FolderMode/FileNameMode and then reset to
            // SameFolder, so this mapping runs at most once per file. This reset is not saved
            // unless MigrateSignatures also reports a change.
            if (_currentSettings.SaveMode != SaveMode.SameFolder)
            {
                switch (_currentSettings.SaveMode)
                {
                    case SaveMode.SubFolder:
                        _currentSettings.FolderMode = FolderMode.SubFolder;
                        break;
                    case SaveMode.CustomDirectory:
                        _currentSettings.FolderMode = FolderMode.CustomFolder;
                        break;
                    case SaveMode.Overwrite:
                        _currentSettings.FileNameMode = FileNameMode.Overwrite;
                        break;
                }
                _currentSettings.SaveMode = SaveMode.SameFolder;
            }

            // Migrate a single v3 template into the multi-signature library (or repair the
            // library when it is empty but a template/default remains). Persist if anything
            // changed so the migration runs only once.
            if (MigrateSignatures(_currentSettings))
            {
                Save(_currentSettings);
            }

            return _currentSettings;
        }

        /// <summary>
        /// Returns true only when it changed something, so an unchanged file is not rewritten on
        /// every load.
        /// </summary>
        private static bool MigrateSignatures(AppSettings s)
        {
            bool changed = false;

            // Old single-template config → library
            if (s.Signatures.Count == 0 && s.SignatureTemplateV3 != null)
            {
                var v3 = s.SignatureTemplateV3;
                if (string.IsNullOrEmpty(v3.Id))
                    v3.Id = Guid.NewGuid().ToString();
                if (string.IsNullOrWhiteSpace(v3.Name))
                    v3.Name = "Ma signature";
                s.Signatures.Add(v3);
                s.DefaultSignatureId = v3.Id;
                s.SignatureTemplateV3 = null;
                changed = true;
            }

            // Ensure the default id always points to an existing signature
            if (s.Signatures.Count > 0)
            {
                // A default id that no longer matches any entry is repointed to the first entry.
                // With an empty library it is cleared, so it never dangles.
                if (s.DefaultSignatureId == null || s.Signatures.All(x => x.Id != s.DefaultSignatureId))
                {
                    s.DefaultSignatureId = s.Signatures[0].Id;
                    changed = true;
                }
            }
            else if (s.DefaultSignatureId != null)
            {
                s.DefaultSignatureId = null;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Saves settings to the JSON file and updates the cached instance
        /// </summary>
        public void Save(AppSettings settings)
        {
            // Ensure directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath)!);

            var json = JsonSerializer.Serialize(settings, _jsonOptions);
            File.WriteAllText(_settingsFilePath, json);
            // The instance passed in becomes the cache, so later edits to it are visible through
            // Current even before the next Save.
            _currentSettings = settings;
        }

        /// <summary>
        /// Changes where appsettings.json should live: copies the current file to <paramref name="newFolderPath"/>,
        /// switches the active path, and persists the location in a pointer file under the default AppData folder.
        /// </summary>
        public void ChangeSettingsDirectory(string newFolderPath)
        {
            if (string.IsNullOrWhiteSpace(newFolderPath))
                throw new System.ArgumentException("Le chemin ne peut pas être vide.", nameof(newFolderPath));

            Directory.CreateDirectory(newFolderPath);

            var newFilePath = Path.Combine(newFolderPath, "appsettings.json");
            // The comparison ignores case, but paths that differ only by a trailing separator or
            // relative form are still treated as different.
            if (File.Exists(_settingsFilePath) && !string.Equals(_settingsFilePath, newFilePath, StringComparison.OrdinalIgnoreCase))
            {
                // Copy current settings to the new location
                File.Copy(_settingsFilePath, newFilePath, overwrite: true);

                // Remove the old copy if it lived outside the default AppData folder
                if (!string.Equals(Path.GetDirectoryName(_settingsFilePath), DefaultAppDataDir, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(_settingsFilePath); } catch { /* ignore */ }
                }
            }

            // Pointer file always lives in the default AppData folder
            if (string.Equals(newFolderPath, DefaultAppDataDir, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(PointerFile))
                    File.Delete(PointerFile);
            }
            else
            {
                File.WriteAllText(PointerFile, newFolderPath);
            }

            // If the file did not exist yet, nothing is copied, and the next Save writes it at the
            // new path.
            _settingsFilePath = newFilePath;
        }
    }
}
