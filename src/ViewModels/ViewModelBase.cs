/*
 * Base for the view models. It raises PropertyChanged with the calling member's name by default,
 * and SetProperty writes and notifies only when the default equality comparer sees a difference.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenviNex.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Returns true when the value changed and the change was raised.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value returns false with no event, so callers such as IsBusy can skip their
        // side work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
