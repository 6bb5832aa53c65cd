/*
 * Wraps an async delegate as a WPF command that refuses to run again while a run is in flight.
 * Execute checks CanExecute, raises IsExecuting, awaits the delegate, shows any exception in an
 * error dialog, then clears the flag. Each flag change asks CommandManager to query CanExecute
 * again, so bound controls are disabled during the run.
 */
using System.Windows.Input;
using RenviNex.Services;

namespace RenviNex.ViewModels;

public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Predicate<object?>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// This overload ignores the command parameter for both delegates; a null canExecute stays
    /// null, so the command is available whenever it is not running.
    /// </summary>
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged
    {
        add => System.Windows.Input.CommandManager.RequerySuggested += value;
        remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
    }

    public bool IsExecuting
    {
        get => _isExecuting;
        private set
        {
            _isExecuting = value;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;

        IsExecuting = true;
        try
        {
            await _execute(parameter);
        }
        catch (Exception ex)
        {
            FluentDialog.Error($"Erreur: {ex.Message}", "Erreur");
        }
        finally
        {
            IsExecuting = false;
        }
    }
}
