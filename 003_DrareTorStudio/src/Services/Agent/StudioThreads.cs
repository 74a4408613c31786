/*
 * Two IStudioThread implementations: InlineStudioThread runs every action synchronously on the
 * calling thread, and WpfStudioThread marshals to the WPF application dispatcher only when called
 * off that thread.
 */
using System.Windows;
using System.Windows.Threading;

namespace DrareTor.Studio.Services.Agent;

public sealed class InlineStudioThread : IStudioThread
{
    public Task<T> InvokeAsync<T>(Func<T> action)
    {
        return Task.FromResult(action());
    }

    public Task InvokeAsync(Func<Task> action)
    {
        return action();
    }
}

public sealed class WpfStudioThread : IStudioThread
{
    public Task<T> InvokeAsync<T>(Func<T> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            return Task.FromResult(action());
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    public Task InvokeAsync(Func<Task> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            return action();
        }

        // Unwrap makes the returned task finish when the action's own task does, not when the
        // dispatcher merely starts it.
        return dispatcher.InvokeAsync(action).Task.Unwrap();
    }
}
