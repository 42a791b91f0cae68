using System.Windows.Input;

namespace Miravex.PcCare.App.Mvvm;

/// <summary>
/// Synchronous command. CanExecuteChanged is tied to global command requery so view-related
/// conditions (e.g. an enabled switch) re-evaluate without manual wiring.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : (_ => canExecute()))
    {
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Subscribing to RequerySuggested means WPF re-asks CanExecute on focus and input changes;
        // CommandManager holds handlers weakly, so the subscriber must keep its own reference.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>
/// Asynchronous command. Reentrancy is guarded: Execute is ignored while a run is in
/// progress. Exceptions are not swallowed here — the caller's async method is expected to
/// handle and log its own.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : (_ => canExecute()))
    {
    }

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>True while the command's task is running (view can disable its button).</summary>
    public bool IsRunning => _running;

    /// <summary>
    /// A running command reports false, which disables bound buttons and blocks reentry.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// async void: an exception from the command escapes to the dispatcher rather than to any
    /// caller.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public async Task ExecuteAsync(object? parameter = null)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        // _running is set and requery raised before the first await, so a fast double click sees
        // the command disabled.
        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        finally
        {
            // Reset in finally so a failing command does not stay disabled for good.
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
