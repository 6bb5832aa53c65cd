/*
 * Wraps layout groups and their named presets for display in a list. Each view model holds its
 * model and writes name edits straight through to it. Its commands only call back into the owner
 * with the view model itself, so the actions are implemented elsewhere. A preset also keeps a
 * reference to its group's view model. Both types offer a refresh method that re-raises
 * notifications after the model has been changed outside them.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RenviNex.Models;

namespace RenviNex.ViewModels;

public class NamedPresetViewModel : ViewModelBase
{
    public NamedPreset Model { get; }
    public PresetGroupViewModel Parent { get; }

    private string _name;
    public string Name
    {
        get => _name;
        // The model is only updated when the name actually changes; the label shows the name.
        set { if (SetProperty(ref _name, value)) { Model.Name = value; OnPropertyChanged(nameof(DisplayLabel)); } }
    }

    /// <summary>
    /// Anchor and AnchorLabel read the model on each get, so RefreshDisplay only needs to
    /// re-announce them.
    /// </summary>
    public AnchorCorner Anchor => Model.Rect.Anchor;
    public string AnchorLabel => Model.Rect.Anchor.ToString();
    public string? IndexValue => Model.IndexValue;

    /// <summary>
    /// The index is shown only when it differs from the name. For example, name "A1" with index
    /// "a1" gives "A1", while index "B" gives "A1  [Indice : B]".
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            if (Model.IndexValue is null || string.Equals(Model.IndexValue, Model.Name, StringComparison.OrdinalIgnoreCase))
                return Model.Name;
            return $"{Model.Name}  [Indice : {Model.IndexValue}]";
        }
    }

    private bool _isActivePreset;
    public bool IsActivePreset
    {
        get => _isActivePreset;
        set => SetProperty(ref _isActivePreset, value);
    }

    public ICommand ApplyCommand { get; }
    public ICommand UpdatePositionCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand EditCommand { get; }

    /// <summary>
    /// _name is seeded from the model. Each command passes this preset to the owner's callback for
    /// that action.
    /// </summary>
    public NamedPresetViewModel(
        NamedPreset model,
        PresetGroupViewModel parent,
        Action<NamedPresetViewModel> apply,
        Action<NamedPresetViewModel> updatePosition,
        Action<NamedPresetViewModel> delete,
        Action<NamedPresetViewModel> edit)
    {
        Model = model;
        Parent = parent;
        _name = model.Name;
        ApplyCommand = new RelayCommand(() => apply(this));
        UpdatePositionCommand = new RelayCommand(() => updatePosition(this));
        DeleteCommand = new RelayCommand(() => delete(this));
        EditCommand = new RelayCommand(() => edit(this));
    }

    /// <summary>
    /// Reloads _name from the model without using the setter, so the model is not written back, and
    /// re-announces every property that depends on the model.
    /// </summary>
    public void RefreshDisplay()
    {
        _name = Model.Name;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(DisplayLabel));
        OnPropertyChanged(nameof(AnchorLabel));
        OnPropertyChanged(nameof(Anchor));
    }
}

public class PresetGroupViewModel : ViewModelBase
{
    public LayoutGroup Model { get; }

    private string _name;
    public string Name
    {
        get => _name;
        set { if (SetProperty(ref _name, value)) Model.Name = value; }
    }

    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public ObservableCollection<NamedPresetViewModel> Presets { get; } = new();

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    /// <summary>
    /// Any anchor value outside the four corners is shown as "?".
    /// </summary>
    public string AnchorLabel => Model.DefaultAnchor switch
    {
        AnchorCorner.BottomRight => "Bas-Droite",
        AnchorCorner.BottomLeft  => "Bas-Gauche",
        AnchorCorner.TopRight    => "Haut-Droite",
        AnchorCorner.TopLeft     => "Haut-Gauche",
        _ => "?",
    };

    /// <summary>
    /// For example, IndexFromEnd 3 and IndexLength 2 give "pos. 3, long. 2"; a group with no rule
    /// shows a placeholder text.
    /// </summary>
    public string IndexRuleSummary =>
        Model.IndexRule is null
            ? "(aucune règle d'indice)"
            : $"pos. {Model.IndexRule.IndexFromEnd}, long. {Model.IndexRule.IndexLength}";

    public ICommand AddPresetCommand { get; }
    public ICommand EditGroupCommand { get; }
    public ICommand RenameGroupCommand { get; }
    public ICommand DeleteGroupCommand { get; }
    public ICommand SetAsActiveCommand { get; }

    /// <summary>
    /// Commands hand this group to the owner's callbacks; _name starts from the model's name.
    /// </summary>
    public PresetGroupViewModel(
        LayoutGroup model,
        Action<PresetGroupViewModel> addPreset,
        Action<PresetGroupViewModel> editGroup,
        Action<PresetGroupViewModel> renameGroup,
        Action<PresetGroupViewModel> deleteGroup,
        Action<PresetGroupViewModel> setAsActive)
    {
        Model = model;
        _name = model.Name;
        AddPresetCommand = new RelayCommand(() => addPreset(this));
        EditGroupCommand = new RelayCommand(() => editGroup(this));
        RenameGroupCommand = new RelayCommand(() => renameGroup(this));
        DeleteGroupCommand = new RelayCommand(() => deleteGroup(this));
        SetAsActiveCommand = new RelayCommand(() => setAsActive(this));
    }

    /// <summary>
    /// Raises change notifications so bindings re-read these three properties after the group's
    /// model was edited elsewhere.
    /// </summary>
    public void RefreshGroupProperties()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(AnchorLabel));
        OnPropertyChanged(nameof(IndexRuleSummary));
    }
}
