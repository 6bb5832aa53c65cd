/*
 * Backs the group edit form: it fills a signature dropdown, holds the anchor, index-extraction and
 * multi-page settings, refreshes two text previews when their inputs change, and packs everything
 * into a GroupEditResult through ToResult. Until LoadSignatureChoices runs, the list is empty and
 * SelectedSignature is null, which ToResult turns into a null SignatureId.
 */
using System.Collections.ObjectModel;
using System.Linq;
using RenviNex.Models;
using RenviNex.Services;

namespace RenviNex.ViewModels;

/// <summary>
/// Un choix pour la liste déroulante "Signature associée" de l'écran de gestion
/// des groupes. <see cref="Id"/> null = "utilise la signature par défaut".
/// </summary>
public class SignatureChoice
{
    public string? Id { get; init; }
    public string Label { get; init; } = "";
}

public class GroupEditViewModel : ViewModelBase
{
    private string _groupName = string.Empty;
    public string GroupName { get => _groupName; set => SetProperty(ref _groupName, value); }

    public ObservableCollection<SignatureChoice> SignatureChoices { get; } = new();

    private SignatureChoice? _selectedSignature;
    public SignatureChoice? SelectedSignature
    {
        get => _selectedSignature;
        set => SetProperty(ref _selectedSignature, value);
    }

    public void LoadSignatureChoices(AppSettings settings, string? currentSignatureId)
    {
        SignatureChoices.Clear();
        // With no signatures the default entry reads "aucune signature"; otherwise it shows the
        // default's name, or a dash when GetDefault returns null.
        var defaultName = settings.Signatures.Count > 0
            ? SignatureLibrary.GetDefault(settings)?.Name ?? "—"
            : "aucune signature";
        SignatureChoices.Add(new SignatureChoice { Id = null, Label = $"Signature par défaut ({defaultName})" });
        foreach (var s in settings.Signatures)
            SignatureChoices.Add(new SignatureChoice { Id = s.Id, Label = s.Name });

        // Falls back to entry 0, the default with a null Id, when the current id is null or
        // matches no signature. For example, the id of a deleted signature selects the default
        // again.
        SelectedSignature = SignatureChoices.FirstOrDefault(c => c.Id == currentSignatureId) ?? SignatureChoices[0];
    }

    private AnchorCorner _selectedAnchor;
    public AnchorCorner SelectedAnchor { get => _selectedAnchor; set => SetProperty(ref _selectedAnchor, value); }

    // Règle d'indice extrait du nom de fichier.
    private bool _hasIndexRule;
    public bool HasIndexRule
    {
        get => _hasIndexRule;
        // PreviewResult has no backing field, so each of its inputs raises the change notice by
        // hand, even when the value did not change.
        set { SetProperty(ref _hasIndexRule, value); OnPropertyChanged(nameof(PreviewResult)); }
    }

    private int _indexFromEnd = 1;
    public int IndexFromEnd
    {
        get => _indexFromEnd;
        set { SetProperty(ref _indexFromEnd, value); OnPropertyChanged(nameof(PreviewResult)); }
    }

    private int _indexLength = 1;
    public int IndexLength
    {
        get => _indexLength;
        set { SetProperty(ref _indexLength, value); OnPropertyChanged(nameof(PreviewResult)); }
    }

    private string _previewFileName = "P25006-04-008 - B";
    public string PreviewFileName
    {
        get => _previewFileName;
        set { SetProperty(ref _previewFileName, value); OnPropertyChanged(nameof(PreviewResult)); }
    }

    public string PreviewResult
    {
        get
        {
            if (!HasIndexRule) return "(règle désactivée)";
            var rule = new IndexExtractionRule { IndexFromEnd = IndexFromEnd, IndexLength = IndexLength };
            var indice = rule.Extract(PreviewFileName);
            // A null from Extract is reported as a name too short for the rule.
            return indice == null ? "(nom trop court)" : $"Indice extrait : {indice}";
        }
    }

    // Règle de sélection multi-pages.
    private PageSelectionMode _selectedPageMode;
    public PageSelectionMode SelectedPageMode
    {
        get => _selectedPageMode;
        set
        {
            // IsSinglePageMode and IsRangeMode derive from the mode, so they are re-notified only
            // on a real change, together with the preview.
            if (SetProperty(ref _selectedPageMode, value))
            {
                OnPropertyChanged(nameof(IsSinglePageMode));
                OnPropertyChanged(nameof(IsRangeMode));
                OnPropertyChanged(nameof(MultiPagePreview));
            }
        }
    }

    private PageReference _selectedPageReference;
    public PageReference SelectedPageReference
    {
        get => _selectedPageReference;
        set { if (SetProperty(ref _selectedPageReference, value)) OnPropertyChanged(nameof(MultiPagePreview)); }
    }

    private int _singlePageNumber = 1;
    public int SinglePageNumber
    {
        get => _singlePageNumber;
        set { if (SetProperty(ref _singlePageNumber, value)) OnPropertyChanged(nameof(MultiPagePreview)); }
    }

    private int _rangeStart = 1;
    public int RangeStart
    {
        get => _rangeStart;
        set { if (SetProperty(ref _rangeStart, value)) OnPropertyChanged(nameof(MultiPagePreview)); }
    }

    private int _rangeEnd = 1;
    public int RangeEnd
    {
        get => _rangeEnd;
        set { if (SetProperty(ref _rangeEnd, value)) OnPropertyChanged(nameof(MultiPagePreview)); }
    }

    public bool IsSinglePageMode => SelectedPageMode == PageSelectionMode.SinglePage;
    public bool IsRangeMode => SelectedPageMode == PageSelectionMode.Range;

    /// <summary>
    /// Builds a fresh rule from the current fields on every read, so the text matches what ToResult
    /// would return.
    /// </summary>
    public string MultiPagePreview => BuildMultiPageRule().Describe();

    private MultiPageRule BuildMultiPageRule() => new()
    {
        Mode = SelectedPageMode,
        SinglePage = SinglePageNumber,
        Reference = SelectedPageReference,
        RangeStart = RangeStart,
        RangeEnd = RangeEnd
    };

    /// <summary>
    /// The index rule is kept only when enabled, otherwise null. The multi-page rule is always
    /// included and carries every field whatever the mode.
    /// </summary>
    public GroupEditResult ToResult() => new()
    {
        Name = GroupName,
        DefaultAnchor = SelectedAnchor,
        IndexRule = HasIndexRule
            ? new IndexExtractionRule { IndexFromEnd = IndexFromEnd, IndexLength = IndexLength }
            : null,
        SignatureId = SelectedSignature?.Id,
        MultiPageRule = BuildMultiPageRule()
    };
}
