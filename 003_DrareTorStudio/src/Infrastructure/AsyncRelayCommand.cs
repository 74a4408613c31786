/*
 * Wraps an asynchronous delegate as a WPF command that will not start a second run while one is
 * still awaiting. It raises CanExecuteChanged when a run starts and again when it ends, so bound
 * buttons disable and re-enable.
 */
using System.Windows.Input;

namespace DrareTor.Studio.Infrastructure;

/// <summary>Command that runs an asynchronous delegate, disabled while it runs; failures go to the error handler.</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private readonly Action<Exception>? _onError;
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, Action<Exception>? onError = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
        _onError = onError;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// Execute is async void because ICommand.Execute returns nothing. With no error handler, the
    /// exception filter lets the exception escape this method, and it surfaces on the caller's
    /// synchronization context.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        catch (Exception exception) when (_onError is not null)
        {
            _onError(exception);
        }
        finally
        {
            // This runs in finally, so the command becomes available again after a failure as well
            // as after success.
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
