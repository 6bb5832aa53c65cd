/*
 * Two view models for a grouped document list. A group holds item view models and a select-all
 * flag that pushes its value down to every item. An item wraps a DocumentSession and hands its own
 * close request to a callback supplied by its owner.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RenviNex.Models;

namespace RenviNex.ViewModels;

public class DocumentGroupViewModel : ViewModelBase
{
    private bool _isAllSelected;

    public string GroupName { get; }
    public bool IsMissingPresetGroup { get; set; }
    public bool HasPreset { get; set; }
    public bool CanBatchSign => HasPreset;
    public ObservableCollection<DocumentItemViewModel> Documents { get; } = new();

    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    public bool IsAllSelected
    {
        get => _isAllSelected;
        set
        {
            // Items are overwritten only when the flag really changes, so setting the same value
            // again keeps individual selections. Item selection changes never flow back into this
            // flag.
            if (SetProperty(ref _isAllSelected, value))
            {
                foreach (var doc in Documents)
                    doc.IsSelected = value;
            }
        }
    }

    public ICommand ToggleAllSelectedCommand { get; }

    public DocumentGroupViewModel(string groupName)
    {
        GroupName = groupName;
        ToggleAllSelectedCommand = new RelayCommand(() => IsAllSelected = !IsAllSelected);
    }
}

public class DocumentItemViewModel : ViewModelBase
{
    private bool _isActive;
    private bool _isSelected;

    public DocumentSession Session { get; }
    public string FileName => Session.FileName;
    public string FilePath => Session.FilePath;

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public ICommand CloseCommand { get; }

    public DocumentItemViewModel(DocumentSession session, Action<DocumentItemViewModel> closeCallback)
    {
        Session = session;
        // The lambda captures this, so the owner receives the exact item to remove.
        CloseCommand = new RelayCommand(() => closeCallback(this));
    }
}
