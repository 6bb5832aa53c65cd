using System.IO;
using System.Text.Json;
using RenviNex.Models;

namespace RenviNex.Services;

/// <summary>
/// Layout groups in layout_groups.json, in the RenviNex app-data folder. Every call loads the file,
/// changes it and writes it back; a missing or unreadable file reads as no groups.
/// </summary>
public class LayoutGroupService : ILayoutGroupService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _filePath = Path.Combine(SettingsService.DefaultAppDataDir, "layout_groups.json");

    public List<LayoutGroup> LoadGroups()
    {
        try
        {
            return File.Exists(_filePath)
                ? JsonSerializer.Deserialize<List<LayoutGroup>>(File.ReadAllText(_filePath), JsonOptions) ?? []
                : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return [];
        }
    }

    public void SaveGroups(List<LayoutGroup> groups)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(groups, JsonOptions));
    }

    public void AddGroup(LayoutGroup group) => Change(groups => groups.Add(group));

    /// <summary>Writes the group as given, presets included.</summary>
    public void UpdateGroup(LayoutGroup updatedGroup) => Change(groups =>
    {
        int index = groups.FindIndex(g => g.Id == updatedGroup.Id);
        if (index >= 0) groups[index] = updatedGroup;
    });

    public void RenameGroup(string groupId, string newName) => Change(groups =>
    {
        if (groups.Find(g => g.Id == groupId) is { } group) group.Name = newName;
    });

    public void DeleteGroup(string groupId) => Change(groups => groups.RemoveAll(g => g.Id == groupId));

    public void AddPresetToGroup(string groupId, NamedPreset preset)
        => Change(groups => groups.Find(g => g.Id == groupId)?.Presets.Add(preset));

    public void UpdatePresetInGroup(string groupId, NamedPreset preset) => Change(groups =>
    {
        var presets = groups.Find(g => g.Id == groupId)?.Presets;
        int index = presets?.FindIndex(p => p.Id == preset.Id) ?? -1;
        if (index >= 0) presets![index] = preset;
    });

    public void DeletePresetFromGroup(string groupId, string presetId)
        => Change(groups => groups.Find(g => g.Id == groupId)?.Presets.RemoveAll(p => p.Id == presetId));

    public void DeleteAll() => SaveGroups([]);

    private void Change(Action<List<LayoutGroup>> change)
    {
        var groups = LoadGroups();
        change(groups);
        SaveGroups(groups);
    }
}
