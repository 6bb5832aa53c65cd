/*
 * Persistence contract for layout groups and the named presets inside them, which are addressed by
 * group id and preset id strings.
 */
using RenviNex.Models;

namespace RenviNex.Services;

/// <summary>
/// Interface for layout group persistence.
/// </summary>
public interface ILayoutGroupService
{
    /// <summary>
    /// Load and save take the whole list, while the other members change one group or preset.
    /// </summary>
    List<LayoutGroup> LoadGroups();
    void SaveGroups(List<LayoutGroup> groups);

    void AddGroup(LayoutGroup group);
    void UpdateGroup(LayoutGroup updatedGroup);
    void RenameGroup(string groupId, string newName);
    void DeleteGroup(string groupId);

    void AddPresetToGroup(string groupId, NamedPreset preset);
    void UpdatePresetInGroup(string groupId, NamedPreset preset);
    void DeletePresetFromGroup(string groupId, string presetId);

    void DeleteAll();
}
