namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// The editor-thread seam behind the MCP coordinator. Continuations run on the editor thread.
/// </summary>
public interface IStudioThread
{
    /// <summary>No DispatcherPriority appears in the seam type.</summary>
    Task<T> InvokeAsync<T>(Func<T> action);
    /// <summary>
    /// The returned task finishes only when the action's task finishes.
    /// </summary>
    Task InvokeAsync(Func<Task> action);
}
