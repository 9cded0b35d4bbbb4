using System.Threading.Tasks;
using System.Windows.Input;

namespace MelsaLix.App.ViewModels;

/// <summary>
/// A command over an asynchronous action. It cannot run again while a run is in flight, so a
/// double click does not start the action twice. A failure is not caught here: it reaches the
/// dispatcher's unhandled-error report.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly AsyncRelayCommand<object> _inner;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        => _inner = new(_ => execute(), canExecute is null ? null : _ => canExecute());

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _inner.CanExecute(parameter);

    public void Execute(object? parameter) => _inner.Execute(parameter);
}

/// <summary>
/// The same with a parameter; one that is not a <typeparamref name="T"/> arrives as default.
/// </summary>
public sealed class AsyncRelayCommand<T> : ICommand
{
    private readonly Func<T?, Task> _execute;
    private readonly Func<T?, bool>? _canExecute;
    private bool _running;

    public AsyncRelayCommand(Func<T?, Task> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(Cast(parameter)) ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(Cast(parameter));
        }
        finally
        {
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private static T? Cast(object? parameter) => parameter is T value ? value : default;
}
