/*
 * Adapts delegates to ICommand for bindings; a command built with a can-execute check reports it,
 * and any other is always executable.
 */
using System.Windows.Input;

namespace FiniteSuite.Core;

/// <summary>
/// An ICommand over delegates. CanExecute is re-queried only when RaiseCanExecuteChanged is called.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    /// <summary>
    /// Commands built this way ignore the parameter passed to Execute.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null) : this(_ => execute()) => _canExecute = canExecute;

    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
