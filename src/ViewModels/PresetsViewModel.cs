/*
 * Keeps an observable list of layout groups, each holding named presets, in step with an
 * ILayoutGroupService store, and lets the user apply, capture, edit, rename and delete them
 * through modal dialogs. The host supplies delegates: GetCurrentRect and GetCurrentFileName read
 * the open document's state, while OnApplyRect, OnRebuildGroups and OnToast send results back out.
 * Each group and preset view model is built with callbacks into the private methods here, so a
 * row's button ends in a service call followed by a matching change to Groups or Presets.
 * SetActiveGroup clears IsActive on every group before marking one, and active-group changes are
 * reported through OnRebuildGroups.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using RenviNex.Models;
using RenviNex.Services;
using RenviNex.Views;

namespace RenviNex.ViewModels;

/// <summary>
/// ViewModel du panneau "Indices & Presets" : groupes de layouts + libellé par défaut.
/// </summary>
public class PresetsViewModel : ViewModelBase
{
    /// <summary>
    /// Store used by the mutating actions; each of them calls it and then updates the in-memory
    /// view models to match.
    /// </summary>
    private readonly ILayoutGroupService _groupService;
    /// <summary>
    /// Backing field compared by reference in Reload, DeleteGroup and AddGroup to detect whether a
    /// group is currently active.
    /// </summary>
    private PresetGroupViewModel? _activeGroup;

    /// <summary>
    /// Receives the rect, the preset name and a flag that is false for a user click (ApplyPreset)
    /// and true for automatic application (TryAutoApplyPreset).
    /// </summary>
    public Action<RectangleData, string, bool>? OnApplyRect { get; set; }
    /// <summary>
    /// A null result means there is nothing to capture; the save and update paths then show an
    /// information dialog and stop, and the edit path disables position replacement.
    /// </summary>
    public Func<RectangleData?>? GetCurrentRect { get; set; }
    public Func<string?>? GetCurrentFileName { get; set; }
    /// <summary>
    /// Raised when the active group changes, when the last group disappears on reload, and when a
    /// group's index rule or multi-page rule is edited.
    /// </summary>
    public Action? OnRebuildGroups { get; set; }
    public Action<string>? OnToast { get; set; }

    /// <summary>
    /// Reload clears and refills this collection, so group view model objects do not survive a
    /// reload; groups are matched again by Model.Id.
    /// </summary>
    public ObservableCollection<PresetGroupViewModel> Groups { get; } = new();
    public PresetGroupViewModel? ActiveGroup
    {
        get => _activeGroup;
        private set => SetProperty(ref _activeGroup, value);
    }

    public ICommand AddGroupCommand { get; }

    /// <summary>Fenêtre parente pour les dialogues.</summary>
    public Window? OwnerWindow { get; set; }

    /// <summary>
    /// Reload runs before the host can assign any delegate, so the first active-group change made
    /// here notifies nobody.
    /// </summary>
    public PresetsViewModel(ILayoutGroupService groupService)
    {
        _groupService = groupService;
        AddGroupCommand = new RelayCommand(AddGroup);
        Reload();
    }

    public void Reload()
    {
        // The active Id is read before Clear because the old view model objects are discarded and
        // only the Id can find the group again.
        var activeId = _activeGroup?.Model.Id;
        Groups.Clear();
        foreach (var group in _groupService.LoadGroups())
            Groups.Add(BuildGroupVm(group));

        // The group that was active stays active, found again by its Id among the new objects;
        // else the first group becomes active. An empty list leaves ActiveGroup null.
        var active = Groups.FirstOrDefault(g => g.Model.Id == activeId) ?? Groups.FirstOrDefault();
        if (active != null)
            SetActiveGroup(active);
        else if (_activeGroup != null)
        {
            // Only when a previously active group vanished with no replacement is the host told,
            // so its combo does not keep showing a stale group.
            ActiveGroup = null;
            OnRebuildGroups?.Invoke();
        }
    }

    /// <summary>
    /// Presets are added in case-insensitive name order, e.g. "beta", "Alpha", "gamma" becomes
    /// "Alpha", "beta", "gamma".
    /// </summary>
    private PresetGroupViewModel BuildGroupVm(LayoutGroup group)
    {
        var groupVm = new PresetGroupViewModel(
            group,
            addPreset: SaveCurrentToGroup,
            editGroup: EditGroup,
            renameGroup: RenameGroup,
            deleteGroup: DeleteGroup,
            setAsActive: SetActiveGroup);

        foreach (var p in group.Presets.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            groupVm.Presets.Add(BuildPresetVm(p, groupVm));

        return groupVm;
    }

    /// <summary>
    /// Reorders in place with Move instead of rebuilding, so bound items keep their objects; each
    /// pass puts the i-th sorted item at index i. Example [c, a, b]: i=0 moves a from 1 to 0 giving
    /// [a, c, b]; i=1 moves b from 2 to 1 giving [a, b, c]; i=2 finds c already in place.
    /// </summary>
    private static void SortPresets(PresetGroupViewModel groupVm)
    {
        var sorted = groupVm.Presets.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            int currentIndex = groupVm.Presets.IndexOf(sorted[i]);
            if (currentIndex != i)
                groupVm.Presets.Move(currentIndex, i);
        }
    }

    /// <summary>
    /// The delete callback closes over groupVm, while the other callbacks receive only the preset
    /// and reach its group through vm.Parent.
    /// </summary>
    private NamedPresetViewModel BuildPresetVm(NamedPreset preset, PresetGroupViewModel groupVm)
    {
        return new NamedPresetViewModel(
            preset,
            groupVm,
            apply: ApplyPreset,
            updatePosition: UpdatePresetPosition,
            delete: vm => DeletePreset(vm, groupVm),
            edit: EditPreset);
    }

    /// <summary>
    /// Clears the highlight across every group so that, after an apply, only one preset in the
    /// whole panel is shown as active.
    /// </summary>
    private void ClearAllActivePresets()
    {
        foreach (var group in Groups)
        foreach (var preset in group.Presets)
            preset.IsActivePreset = false;
    }

    private void ApplyPreset(NamedPresetViewModel vm)
    {
        ClearAllActivePresets();
        vm.IsActivePreset = true;
        OnApplyRect?.Invoke(vm.Model.Rect, vm.Name, false);
    }

    /// <summary>
    /// Overwrites the stored rect, anchor included, with whatever the host reports now, unlike
    /// SaveCurrentToGroup which substitutes the group's default anchor.
    /// </summary>
    private void UpdatePresetPosition(NamedPresetViewModel vm)
    {
        var current = GetCurrentRect?.Invoke();
        if (current == null)
        {
            FluentDialog.Info("Aucun document ouvert ou aucune position définie.", "Information", "OK");
            return;
        }

        // The model rect is replaced by the rect the host returns, persisted, then shown.
        vm.Model.Rect = current;
        _groupService.UpdatePresetInGroup(vm.Parent.Model.Id, vm.Model);
        vm.RefreshDisplay();
    }

    private void DeletePreset(NamedPresetViewModel vm, PresetGroupViewModel groupVm)
    {
        // Nothing is removed unless the user confirms; the store is updated before the collection.
        if (!FluentDialog.Confirm(
                $"Supprimer le preset « {vm.Name} » ?", "Confirmer la suppression",
                "Supprimer", "Annuler", true))
            return;

        _groupService.DeletePresetFromGroup(groupVm.Model.Id, vm.Model.Id);
        groupVm.Presets.Remove(vm);
    }

    private void SetActiveGroup(PresetGroupViewModel groupVm)
    {
        foreach (var g in Groups)
            g.IsActive = false;
        groupVm.IsActive = true;
        ActiveGroup = groupVm;

        // Le groupe actif choisit le libellé indexé → mise à jour de la combo titre.
        OnRebuildGroups?.Invoke();
    }

    private void SaveCurrentToGroup(PresetGroupViewModel groupVm)
    {
        var current = GetCurrentRect?.Invoke();
        if (current == null)
        {
            FluentDialog.Info("Aucun document ouvert ou aucune position définie.", "Information", "OK");
            return;
        }

        // The saved preset takes the group's default anchor rather than the captured rect's own
        // anchor; only offsets and size are copied from the capture.
        var anchor = groupVm.Model.DefaultAnchor;
        var fileName = GetCurrentFileName?.Invoke();

        var dlg = new SavePresetWindow(current, anchor, groupVm.Model.IndexRule, fileName)
        {
            Owner = OwnerWindow ?? Application.Current.MainWindow,
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        var preset = new NamedPreset
        {
            Name = dlg.PresetName,
            IndexValue = dlg.IndexValue,
            Rect = new RectangleData(anchor, current.OffsetX, current.OffsetY, current.Width, current.Height)
        };

        _groupService.AddPresetToGroup(groupVm.Model.Id, preset);
        // The new preset is appended and then moved into its sorted place by SortPresets.
        groupVm.Presets.Add(BuildPresetVm(preset, groupVm));
        SortPresets(groupVm);
        OnToast?.Invoke($"Indice « {preset.Name} » ajouté");
    }

    private void EditGroup(PresetGroupViewModel groupVm)
    {
        var dlg = new GroupEditWindow(groupVm.Model)
        {
            Owner = OwnerWindow ?? Application.Current.MainWindow
        };
        if (!dlg.ShowDialog().GetValueOrDefault() || dlg.Result == null)
            return;

        var result = dlg.Result;
        // All three change flags are computed before the model fields are overwritten below;
        // afterwards each comparison would be against the new values and always report no change.
        bool anchorChanged = result.DefaultAnchor != groupVm.Model.DefaultAnchor;
        bool indexRuleChanged = !IndexRulesEqual(result.IndexRule, groupVm.Model.IndexRule);
        bool multiPageChanged = !result.MultiPageRule.ValueEquals(groupVm.Model.MultiPageRule);

        // The sync question is asked only when the group has presets; answering Non keeps each
        // preset's own anchor while the group default still changes.
        if (anchorChanged && groupVm.Presets.Count > 0)
        {
            bool sync = FluentDialog.Confirm(
                "L'ancre par défaut du groupe a changé. Voulez-vous mettre à jour l'ancre de tous les presets existants ?",
                "Ancre modifiée",
                "Oui",
                "Non",
                false);

            if (sync)
            {
                foreach (var preset in groupVm.Presets)
                    preset.Model.Rect.Anchor = result.DefaultAnchor;
            }
        }

        groupVm.Name = result.Name;
        groupVm.Model.DefaultAnchor = result.DefaultAnchor;
        groupVm.Model.IndexRule = result.IndexRule;
        groupVm.Model.SignatureId = result.SignatureId;
        groupVm.Model.MultiPageRule = result.MultiPageRule;

        // Persisted once, after every edited field has been copied onto the model.
        _groupService.UpdateGroup(groupVm.Model);
        groupVm.RefreshGroupProperties();

        // Règle d'indice ou portée multi-pages changent le libellé effectivement choisi.
        if (indexRuleChanged || multiPageChanged)
            OnRebuildGroups?.Invoke();

        OnToast?.Invoke($"Groupe « {groupVm.Model.Name} » enregistré");
    }

    /// <summary>
    /// Two null rules are equal and one null rule differs; otherwise only IndexFromEnd and
    /// IndexLength are compared.
    /// </summary>
    private static bool IndexRulesEqual(IndexExtractionRule? a, IndexExtractionRule? b)
    {
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;
        return a.IndexFromEnd == b.IndexFromEnd && a.IndexLength == b.IndexLength;
    }

    private void RenameGroup(PresetGroupViewModel groupVm)
    {
        var newName = InputDialog.Show(OwnerWindow ?? Application.Current.MainWindow, "Renommer le groupe", "Nouveau nom :", groupVm.Name);
        // A null result is treated as cancel and leaves both the store and the displayed name
        // untouched.
        if (newName == null) return;

        _groupService.RenameGroup(groupVm.Model.Id, newName);
        groupVm.Name = newName;
    }

    private void DeleteGroup(PresetGroupViewModel groupVm)
    {
        int presetCount = groupVm.Presets.Count;
        // The preset count is shown only when non-zero, e.g. a group with 3 presets asks about its
        // 3 preset(s).
        string msg = presetCount > 0
            ? $"Supprimer le groupe \"{groupVm.Name}\" et ses {presetCount} preset(s) ?"
            : $"Supprimer le groupe \"{groupVm.Name}\" ?";

        if (!FluentDialog.Confirm(msg, "Confirmer la suppression", "Supprimer", "Annuler", true))
            return;

        _groupService.DeleteGroup(groupVm.Model.Id);
        Groups.Remove(groupVm);

        // If the deleted group was active, the first remaining group takes over; with none left
        // ActiveGroup stays null and OnRebuildGroups is not raised.
        if (_activeGroup == groupVm)
        {
            ActiveGroup = null;
            if (Groups.Count > 0)
                SetActiveGroup(Groups[0]);
        }
    }

    private void AddGroup()
    {
        var fileName = GetCurrentFileName?.Invoke();
        // The dialog is seeded with the open file's name without extension, e.g. "Report.pdf"
        // suggests "Report"; with no open file the suggestion is null.
        var suggested = fileName != null ? Path.GetFileNameWithoutExtension(fileName) : null;

        var dlg = new GroupEditWindow(suggested)
        {
            Owner = OwnerWindow ?? Application.Current.MainWindow
        };
        if (!dlg.ShowDialog().GetValueOrDefault() || dlg.Result == null)
            return;

        var result = dlg.Result;
        var group = new LayoutGroup
        {
            Name = result.Name,
            DefaultAnchor = result.DefaultAnchor,
            IndexRule = result.IndexRule,
            SignatureId = result.SignatureId,
            MultiPageRule = result.MultiPageRule
        };

        _groupService.AddGroup(group);
        var groupVm = BuildGroupVm(group);
        Groups.Add(groupVm);

        // A new group becomes active only when no group is active, so creating groups never steals
        // the current selection.
        if (_activeGroup == null)
            SetActiveGroup(groupVm);

        OnToast?.Invoke($"Groupe « {group.Name} » créé");
    }

    private void EditPreset(NamedPresetViewModel vm)
    {
        // The current rect is read once, before the dialog opens, and that same value is stored if
        // the user asks to replace the position.
        var current = GetCurrentRect?.Invoke();
        var dlg = new EditPresetWindow(vm.Name, vm.Model.Rect, current != null)
        {
            Owner = OwnerWindow ?? Application.Current.MainWindow
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        vm.Model.Name = dlg.PresetName;

        if (dlg.PositionChanged && current != null)
            vm.Model.Rect = current;

        _groupService.UpdatePresetInGroup(vm.Parent.Model.Id, vm.Model);
        vm.RefreshDisplay();
        // Re-sorted because the name may have changed.
        SortPresets(vm.Parent);
        OnToast?.Invoke($"Preset « {vm.Model.Name} » enregistré");
    }

    /// <summary>
    /// F4 — PostLoadBehavior.AutoApplyPreset : appliqué automatiquement uniquement pour un groupe de 1 preset.
    /// </summary>
    public bool TryAutoApplyPreset()
    {
        if (_activeGroup == null) return false;
        // Auto-apply happens only with exactly one preset, e.g. a group with 0 or 2 presets
        // returns false and applies nothing.
        if (_activeGroup.Presets.Count != 1) return false;

        var preset = _activeGroup.Presets[0];
        ClearAllActivePresets();
        preset.IsActivePreset = true;
        // True marks this as automatic application, as opposed to ApplyPreset's user click.
        OnApplyRect?.Invoke(preset.Model.Rect, preset.Name, true);
        return true;
    }
}
