using System.Collections.ObjectModel;
using DrareTor.ProjectModel;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// The Control Center pillar: the control room's operational console for the
/// runtime nodes serving its projects. Ordinary commands over the records,
/// discovery and actions of <see cref="DrareTor.Studio.Services.IControlCenterService" />
/// behind the Operations ribbon and the Nodes workspace.
/// </summary>
public sealed class ControlCenterViewModel : ObservableObject
{
    private readonly IControlCenterService _service;
    private readonly IControlCenterActions _actions;
    private readonly Func<IReadOnlyList<RuntimeTargetDefinition>> _targets;
    private ManagedNodeViewModel? _selectedNode;
    private bool _isBusy;
    private string? _status;

    public ObservableCollection<ManagedNodeViewModel> Nodes { get; } = new();

    public ControlCenterViewModel(
        IControlCenterService service,
        IControlCenterActions actions,
        Func<IReadOnlyList<RuntimeTargetDefinition>> targets)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _targets = targets ?? throw new ArgumentNullException(nameof(targets));
    }

    /// <summary>An HMI address the console resolved — the host opens it.</summary>
    public event EventHandler<string>? OpenUrlRequested;

    public ManagedNodeViewModel? SelectedNode
    {
        get => _selectedNode;
        set => SetProperty(ref _selectedNode, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsIdle));
                foreach (var node in Nodes) node.RaiseAvailability();
            }
        }
    }

    public bool IsIdle => !IsBusy;

    public string? Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public int TotalCount => Nodes.Count;

    public int HealthyCount => Nodes.Count(node => node.Health == ManagedNodeHealth.Healthy);

    public int AttentionCount => Nodes.Count(node => node.Health != default(ManagedNodeHealth));

    public bool HasNoNodes => Nodes.Count == 0;

    public bool HasNodes => Nodes.Count > 0;

    /// <summary>One line of context for the console header: how many nodes, how many healthy, how many need attention.</summary>
    public string SummaryText => Nodes.Count == 0
        ? LocalizationService.Get("ControlCenterNoNodes")
        : LocalizationService.Get("ControlCenterNodeSummary", TotalCount, HealthyCount, AttentionCount);

    /// <summary>
    /// Re-reads every runtime node's live status and keeps the current
    /// selection where the node is still listed.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        try
        {
            var targets = _targets();
            var snapshots = await _service.GetNodesAsync(targets, cancellationToken);
            var selectedId = SelectedNode?.NodeId;

            Nodes.Clear();
            foreach (var snapshot in snapshots)
            {
                Nodes.Add(new ManagedNodeViewModel(snapshot, this));
            }

            SelectedNode = Nodes.FirstOrDefault(node => node.NodeId == selectedId) ?? Nodes.FirstOrDefault();

            Status = SummaryText;
            RaiseCounts();
        }
        finally
        {
            IsBusy = false;
        }
    }

    // -- node actions ----------------------------------------------------
    //
    // Each one is the same flow: remember which node the command applies to,
    // do the work, report the outcome in one line, and re-read the console so
    // an action that changes the node's state (a start, a stop, a rollback) is
    // visible without a manual refresh. A failure lands in Status rather than
    // escaping onto the dispatcher.

    /// <summary>Stage the project's current build and switch the node over to it.</summary>
    public Task DeployAsync() => RunAsync(
        LocalizationService.Get("ControlCenterOpDeploy"), _actions.StageAndActivateAsync);

    /// <summary>
    /// Command path for the ribbon's "Add Node" button: raises
    /// <see cref="AddNodeRequested" /> for the window's dialog. Keeps the VM
    /// decoupled from WPF dialog types.
    /// </summary>
    public void RequestAddNode()
    {
        AddNodeRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised by <see cref="RequestAddNode" /> for the host window.</summary>
    public event EventHandler? AddNodeRequested;

    /// <summary>
    /// Asks the host window to prepare the currently selected node, passing
    /// its runtime target.
    /// </summary>
    public void RequestPrepareNode()
    {
        var node = SelectedNode;
        if (node == null) return;
        PrepareNodeRequested?.Invoke(this, node.Snapshot.Target);
    }

    /// <summary>Raised by <see cref="RequestPrepareNode" /> for the host window.</summary>
    public event EventHandler<DrareTor.ProjectModel.RuntimeTargetDefinition>? PrepareNodeRequested;

    /// <summary>
    /// Hook for the host window: re-reads the console after the nodes changed.
    /// </summary>
    public Task RefreshAfterNodeChangeAsync(CancellationToken cancellationToken = default)
        => RefreshAsync(cancellationToken);

    /// <summary>
    /// Auto-provision target. Re-reads the console, selects the newly added
    /// node, then stages and activates this project's build onto it when the
    /// node allows a deploy.
    /// </summary>
    public async Task<bool> DeployToAsync(string nodeId, CancellationToken cancellationToken = default)
    {
        await RefreshAsync(cancellationToken);
        SelectedNode = Nodes.FirstOrDefault(n =>
            string.Equals(n.NodeId, nodeId, StringComparison.Ordinal));
        var node = SelectedNode;
        if (node == null || !node.CanDeploy) return false;
        await DeployAsync();
        return true;
    }

    public Task StartAsync() => RunAsync(
        LocalizationService.Get("ControlCenterOpStart"), _actions.StartAsync);

    public Task StopAsync() => RunAsync(
        LocalizationService.Get("ControlCenterOpStop"), _actions.StopAsync);

    /// <summary>Restart the node's service.</summary>
    public Task RestartAsync() => RunAsync(
        LocalizationService.Get("ControlCenterOpRestart"), _actions.RestartAsync);

    /// <summary>Step the node back to its previous staged build.</summary>
    public Task RollbackAsync() => RunAsync(
        LocalizationService.Get("ControlCenterOpRollback"), _actions.RollbackAsync);

    /// <summary>
    /// Resolves the selected node's HMI address and hands it to the window to
    /// open — the console lists HMI nodes, this is how you reach one.
    /// </summary>
    public async Task OpenHmiAsync()
    {
        var node = SelectedNode;
        if (node?.Capabilities is not { CanOpenHmi: true })
        {
            return;
        }

        IsBusy = true;
        try
        {
            var url = await _service.ResolveHmiUrlAsync(node.Snapshot.Target);
            OpenUrlRequested?.Invoke(this, url);
            Status = $"Opening the HMI of '{node.DisplayName}'.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Status = $"The HMI address could not be resolved: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Raised by <see cref="OpenDiagnostics" /> for the host window.</summary>
    public event EventHandler<RuntimeTargetDefinition>? DiagnosticsRequested;

    /// <summary>
    /// Command path for the ribbon's "Diagnostics" button: delegates the
    /// actual modal to the host window. Keeps the VM decoupled from WPF
    /// dialog types.
    /// </summary>
    public void OpenDiagnostics()
    {
        var node = SelectedNode;
        if (node?.Capabilities?.CanOpenDiagnostics != true)
        {
            return;
        }
        DiagnosticsRequested?.Invoke(this, node.Snapshot.Target);
    }

    private async Task RunAsync(
        string operation,
        Func<RuntimeTargetDefinition, CancellationToken, Task<string?>> action,
        CancellationToken cancellationToken = default)
    {
        var node = SelectedNode;
        if (node == null)
        {
            return;
        }

        IsBusy = true;
        Status = $"{operation}: {node.DisplayName}…";
        string outcome;
        try
        {
            var result = await action(node.Snapshot.Target, cancellationToken);
            outcome = result is null ? $"{operation}: done." : $"{operation}: {result}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            outcome = $"{operation}: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }

        await RefreshAsync(cancellationToken);
        Status = outcome;
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(HealthyCount));
        OnPropertyChanged(nameof(AttentionCount));
        OnPropertyChanged(nameof(HasNodes));
        OnPropertyChanged(nameof(HasNoNodes));
        OnPropertyChanged(nameof(SummaryText));
    }
}
