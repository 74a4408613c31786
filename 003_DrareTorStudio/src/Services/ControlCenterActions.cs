/*
 * Carries out Control Center commands by driving the shared RuntimeDeploymentViewModel. Each
 * lifecycle command first selects the target on that view model, then runs the matching deployment
 * method, which takes no target and so acts on the current selection, and returns the view model's
 * status text. Because selection is state on the view model, these calls also change which target
 * it has selected.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>
/// Studio-owned command backend. It intentionally reuses the Runtime Deployment workflow so Control Center
/// never grows a second deployment path or bypasses Studio's project, package, agent and security contracts.
/// </summary>
public sealed class ControlCenterActions : DrareTor.Studio.ViewModels.IControlCenterActions
{
    private readonly DrareTor.Studio.ViewModels.RuntimeDeploymentViewModel _deployment;

    public ControlCenterActions(DrareTor.Studio.ViewModels.RuntimeDeploymentViewModel deployment)
    {
        _deployment = deployment ?? throw new ArgumentNullException(nameof(deployment));
    }

    public Task<string> StageAndActivateAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
        => RunAsync(target, _deployment.DeployProjectAsync, cancellationToken);
    public Task<string> StartAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
        => RunAsync(target, _deployment.StartAsync, cancellationToken);
    public Task<string> StopAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
        => RunAsync(target, _deployment.StopAsync, cancellationToken);
    public Task<string> RestartAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
        => RunAsync(target, _deployment.RestartAsync, cancellationToken);
    public Task<string> RollbackAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
        => RunAsync(target, _deployment.RollbackAsync, cancellationToken);
    /// <summary>
    /// Unlike the other commands, this passes the target directly and leaves the selection
    /// unchanged.
    /// </summary>
    public Task<string?> TryCreateConsoleUrlAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
        => _deployment.TryCreateLocalConsoleUrlAsync(target, cancellationToken);

    private async Task<string> RunAsync(RuntimeTargetDefinition target, Func<Task> operation, CancellationToken cancellationToken)
    {
        // The token is checked only here; operation receives none, so cancelling after this point
        // does not stop a running command.
        cancellationToken.ThrowIfCancellationRequested();
        // An unknown target id returns a message rather than throwing, and no operation runs.
        if (!_deployment.SelectTarget(target.Id))
        return "'" + target.Name + "' is not a target this project knows about.";
        await operation();
        // The status message wins; LastError is used only when no status message is set.
        return _deployment.StatusMessage ?? _deployment.LastError;
    }
}
