using System.Windows.Input;

namespace MelsaLix.App.ViewModels;

/// <summary>
/// A command over a plain action. WPF asks CanExecute again whenever the command manager
/// requeries; the view models call <see cref="CommandManager.InvalidateRequerySuggested"/> for it.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}
