/*
 * Wraps delegates as a WPF command; CanExecute is true when no predicate is given, and Refresh
 * must be called to make bound controls re-query it.
 */
using System.Windows.Input;

namespace DalviTo.App;

/// <summary>Minimal ICommand (no MVVM framework dependency).</summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    private readonly Action<object?> _execute = execute;
    private readonly Func<object?, bool>? _canExecute = canExecute;

    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null) : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public event EventHandler? CanExecuteChanged;

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
