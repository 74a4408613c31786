/*
 * The view model lists the change sets held by the project command service, tracks the selected
 * one, and offers Validate, Apply, Reject and Revert for it, plus a read-only list of bridge
 * sessions. Each action passes the selected set's Id to the command service, writes a Status line,
 * and then calls Refresh. Refresh rebuilds ChangeSets from the service and reselects the same Id
 * if it is still there. The awaited actions set IsBusy, so CanApply, CanReject and CanRevert stay
 * false until the call ends. The derived properties have no backing fields, so they are
 * re-announced by hand whenever the selection or the busy flag changes.
 */
using System.Collections.ObjectModel;
using System.Security;
using System.Windows;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services.Agent;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// Change Review: both directions of work with the external AI — the change sets
/// drafted over MCP, and the live bridge/session state. Every action is a user
/// gesture; nothing here writes a project on its own.
/// </summary>
public sealed class AgentReviewViewModel : ObservableObject
{
    private readonly IProjectCommandService _commands;
    private readonly AgentSessionRegistry _sessions;
    private AgentChangeSet? _selected;
    private bool _isBusy;
    private string? _status;

    public AgentReviewViewModel(
        IProjectCommandService commands,
        AgentSessionRegistry sessions,
        ExternalAiConnectionViewModel connection)
    {
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        Connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    /// <summary>The connection banner's one source — the same view model the bar uses.</summary>
    public ExternalAiConnectionViewModel Connection { get; }

    public ObservableCollection<AgentChangeSet> ChangeSets { get; } = new();

    public AgentChangeSet? SelectedChangeSet
    {
        get => _selected;
        set
        {
            // Assigning the same instance again makes SetProperty return false, and then no
            // dependent property is re-announced.
            if (!SetProperty(ref _selected, value))
                return;
            // Entries, Diagnostics, DetailText and the three Can flags are all computed from the
            // selection, so bindings see the new set only through these notifications.
            OnPropertyChanged(nameof(Entries));
            OnPropertyChanged(nameof(Diagnostics));
            OnPropertyChanged(nameof(DetailText));
            OnPropertyChanged(nameof(CanApply));
            OnPropertyChanged(nameof(CanReject));
            OnPropertyChanged(nameof(CanRevert));
        }
    }

    /// <summary>
    /// With nothing selected, each read returns a new empty list.
    /// </summary>
    public IReadOnlyList<AgentChangeEntry> Entries =>
        SelectedChangeSet?.Entries ?? new List<AgentChangeEntry>();

    /// <summary>
    /// Validation diagnostics come first and apply diagnostics follow; a new array is built on
    /// every read.
    /// </summary>
    public IReadOnlyList<ProjectAgentDiagnostic> Diagnostics =>
        SelectedChangeSet is null
            ? Array.Empty<ProjectAgentDiagnostic>()
            : SelectedChangeSet.Validation.Diagnostics
                .Concat(SelectedChangeSet.ApplyDiagnostics)
                .ToArray();

    /// <summary>
    /// The value is read from the shared connection view model, so this and the connection bar show
    /// the same text; Refresh re-announces it.
    /// </summary>
    public string BridgeEndpoint => Connection.TechnicalDetails;

    /// <summary>Every session the bridge has seen — who is connected, and what it has done.</summary>
    public IReadOnlyList<string> Sessions =>
        _sessions.Snapshot()
            .Select(session => $"{session.ClientName} ({session.Protocol}) — {session.ToolCallCount} call(s), last {session.LastActivityUtc:HH:mm:ss}"
                + (string.IsNullOrEmpty(session.ActiveChangeSetId) ? string.Empty : $", draft {session.ActiveChangeSetId}"))
            .ToArray();

    public string DetailText
    {
        get
        {
            if (SelectedChangeSet is not { } set)
                return "No change set selected.";
            var text = $"{set.State} · {set.Summary} · created {set.CreatedAtUtc:u}";
            // A ValidatedAtUtc of DateTimeOffset.MinValue counts as never validated; otherwise the
            // text reads like "Submitted · summary · created … · validated …, 0 error(s), 2
            // warning(s)".
            text += set.Validation.ValidatedAtUtc == DateTimeOffset.MinValue
                ? " · not validated yet"
                : $" · validated {set.Validation.ValidatedAtUtc:u}, {set.Validation.ErrorCount} error(s), {set.Validation.WarningCount} warning(s)";
            if (!string.IsNullOrEmpty(set.AppliedBy))
                text += $" · applied by {set.AppliedBy}";
            if (!string.IsNullOrEmpty(set.RejectedReason))
                text += $" · rejected: {set.RejectedReason}";
            // CompletedOperations is shown only once it has a value, for example "3/5 operation(s)
            // completed" for a five-operation set.
            if (set.CompletedOperations is not null)
                text += $" · {set.CompletedOperations}/{set.Operations.Count} operation(s) completed";
            if (!string.IsNullOrEmpty(set.FailureReason))
                text += $" · {set.FailureReason}";
            return text;
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // All three Can flags begin with IsIdle, so they must be re-announced whenever busy
            // changes.
            if (!SetProperty(ref _isBusy, value))
                return;
            OnPropertyChanged(nameof(IsIdle));
            RaiseActions();
        }
    }

    public bool IsIdle => !IsBusy;

    public string? Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>
    /// Apply needs a Submitted set whose report is valid and has zero errors; a Draft, or a set
    /// with any error, leaves it disabled.
    /// </summary>
    public bool CanApply =>
        IsIdle
        && SelectedChangeSet is { State: AgentChangeState.Submitted, Validation.IsValid: true } set
        && set.Validation.ErrorCount == 0;

    /// <summary>
    /// Only Draft or Submitted sets can be rejected; an Applied set can only be reverted.
    /// </summary>
    public bool CanReject =>
        IsIdle
        && SelectedChangeSet?.State is AgentChangeState.Draft or AgentChangeState.Submitted;

    public bool CanRevert =>
        IsIdle
        && SelectedChangeSet?.State == AgentChangeState.Applied;

    public void Refresh()
    {
        // The selection is remembered by Id because the service may return new instances; if the
        // Id is gone, the first set is chosen, or null when the list is empty.
        var selectedId = SelectedChangeSet?.Id;
        ChangeSets.Clear();
        foreach (var change in _commands.ChangeSets)
            ChangeSets.Add(change);

        SelectedChangeSet = ChangeSets.FirstOrDefault(item => item.Id == selectedId) ?? ChangeSets.FirstOrDefault();

        // These are raised even when the selection is the same instance, because SetProperty then
        // stays silent while the set's contents may have changed.
        OnPropertyChanged(nameof(Entries));
        OnPropertyChanged(nameof(Diagnostics));
        OnPropertyChanged(nameof(DetailText));
        // Sessions takes a fresh registry snapshot on each read, so it updates only when Refresh
        // announces it.
        OnPropertyChanged(nameof(Sessions));
        OnPropertyChanged(nameof(BridgeEndpoint));
        RaiseActions();
    }

    public async Task ValidateAsync()
    {
        if (SelectedChangeSet is not { } set)
            return;

        IsBusy = true;
        try
        {
            var report = await _commands.ValidateChangeSetAsync(set.Id);
            Status = report.IsValid
                ? $"Valid: {report.WarningCount} warning(s), package built: {report.PackageBuilt}."
                : $"Invalid: {report.ErrorCount} error(s).";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught and propagates to the caller; any other failure becomes
            // the status text.
            Status = ex.Message;
        }
        finally
        {
            // This runs on success, failure and cancellation alike, so the buttons unlock and the
            // list reloads in every case.
            IsBusy = false;
            Refresh();
        }
    }

    /// <summary>
    /// The one place the external AI's work touches the project on disk.
    /// </summary>
    public async Task ApplyAsync()
    {
        if (SelectedChangeSet is not { } changeSet)
            return;

        IsBusy = true;
        try
        {
            // The current OS user name is recorded as the applier and later appears in DetailText
            // as "applied by".
            var result = await _commands.ApplyChangeSetAsync(changeSet.Id, Environment.UserName);
            // ApplyDiagnostics is read from the captured changeSet after the call, so it shows
            // whatever the service recorded on that instance.
            Status = result.Success
                ? $"Applied {result.AppliedOperations} operation(s).{(changeSet.ApplyDiagnostics.Count == 0 ? "" : "\n" + string.Join("\n", changeSet.ApplyDiagnostics.Select(d => d.Message)))}"
                : $"Not applied: {result.Error}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    public void Reject()
    {
        if (SelectedChangeSet is not { } set)
            return;

        // Reject is synchronous and never sets IsBusy; when it fails, the service's error text
        // becomes the status.
        Status = _commands.RejectChangeSet(set.Id, "rejected by the engineer", out var error)
            ? "Rejected. The project was never touched."
            : error!;
        Refresh();
    }

    public async Task RevertAsync()
    {
        if (SelectedChangeSet is not { } set)
            return;

        IsBusy = true;
        try
        {
            // A false result means the set has no snapshot to restore, not that an exception
            // occurred.
            Status = await _commands.RevertChangeSetAsync(set.Id)
                ? "The change set was reverted; the project is back to its previous state."
                : "This change set has no snapshot to revert to.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    private void RaiseActions()
    {
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanReject));
        OnPropertyChanged(nameof(CanRevert));
    }
}
