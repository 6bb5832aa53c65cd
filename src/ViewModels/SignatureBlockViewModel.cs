using System.Windows.Input;
using RenviNex.Models;

namespace RenviNex.ViewModels;

/// <summary>V2 designer helper: one block of the template; edits go straight to the model.</summary>
public class SignatureBlockViewModel : ViewModelBase
{
    private readonly SignatureBlockDef _model;

    public SignatureBlockViewModel(SignatureBlockDef model) => _model = model;

    public event Action? Changed;

    public int ZIndex
    {
        get => _model.ZIndex;
        set { if (_model.ZIndex != value) { _model.ZIndex = value; OnPropertyChanged(); Changed?.Invoke(); } }
    }
}

/// <summary>V2 designer helper: one text line; edits go straight to the model.</summary>
public class SignatureTextLineViewModel : ViewModelBase
{
    public SignatureTextLineViewModel(SignatureTextLine model, Action<SignatureTextLineViewModel> remove)
    {
        Model = model;
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public SignatureTextLine Model { get; }
    public ICommand RemoveCommand { get; }
    public event Action? Changed;

    public string Content
    {
        get => Model.Content;
        set { if (Model.Content != value) { Model.Content = value; OnPropertyChanged(); Changed?.Invoke(); } }
    }
}
