/*
 * Wraps a delegate and an optional predicate as an ICommand. CanExecuteChanged is forwarded to
 * CommandManager.RequerySuggested, so WPF re-queries on its own input events or after
 * InvalidateRequerySuggested, not per command.
 */
using System.Windows.Input;

namespace RenviNex.ViewModels;

/// <summary>Synchronous counterpart of AsyncRelayCommand, with the same requery through CommandManager.</summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        // A null action throws at construction; a null predicate means always enabled.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        // Execute checks CanExecute again, so a direct call while disabled does nothing.
        if (CanExecute(parameter)) _execute(parameter);
    }
}

/// <summary>Relay command whose parameter is typed; a parameter of another type is passed as default.</summary>
public class RelayCommand<T> : RelayCommand
{
    public RelayCommand(Action<T?> execute, Predicate<T?>? canExecute = null)
        : base(p => execute(p is T t ? t : default), canExecute == null ? null : p => canExecute(p is T t ? t : default)) { }
}
