/*
 * Drives the review screen for an agent change set, which the user then applies or rejects. The
 * constructor takes the change set and the command service, picks a screen for preview and calls
 * Refresh. Refresh rebuilds the Review snapshot through ChangeSetReviewBuilder and raises change
 * notices for every derived property. Most display properties are recomputed from Review and
 * ChangeSet on each read, so they only show new data after Refresh. ApplyAsync and Reject hand the
 * decision to the command service, then refresh and raise Decided when they succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using DrareTor.ProjectModel;
using DrareTor.Rendering.Core;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.Services.Preview;

namespace DrareTor.Studio.ViewModels;

public sealed class ChangeSetReviewViewModel : ObservableObject
{
    private readonly IProjectCommandService _commands;
    /// <summary>
    /// Maps a resource key to display text; the constructor falls back to identity, so the raw keys
    /// are shown when no localizer is given.
    /// </summary>
    private readonly Func<string, string> _localize;
    private readonly IScreenPreviewRenderer? _preview;
    /// <summary>
    /// Fixed at construction, so operations added to the change set later never change which screen
    /// is previewed.
    /// </summary>
    private readonly string? _previewScreenId;
    /// <summary>
    /// Mirrors ChangeSet.State; it is only reassigned from the constructor and Refresh.
    /// </summary>
    private AgentChangeState _state;
    private bool _isBusy;
    private string? _message;
    private string? _rejectReason;
    private ReviewSection _section;
    private ImageSource? _previewImage;
    private string? _previewError;

    public ChangeSetReviewViewModel(AgentChangeSet changeSet, IProjectCommandService commands, Func<string, string>? localize = null, IScreenPreviewRenderer? preview = null)
    {
        ChangeSet = changeSet ?? throw new ArgumentNullException(nameof(changeSet));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _localize = localize ?? (key => key);
        _preview = preview;
        _state = changeSet.State;
        _message = changeSet.FailureReason;
        // Takes the ScreenId of the first operation that has a non-empty one; null when none does,
        // which turns CanPreview off.
        _previewScreenId = changeSet.Operations.Select(operation => operation.ScreenId).FirstOrDefault(id => id is { Length: > 0 });
        // Must run in the constructor because nearly every computed property reads Review, which
        // only Refresh assigns.
        Refresh();
    }

    public AgentChangeSet ChangeSet { get; }
    public ChangeSetReview Review { get; private set; }

    public AgentChangeState State
    {
        get => _state;
        private set
        {
            // SetProperty reports true only on an actual change, and only then are StateText,
            // IsDecided and the action flags re-announced.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(IsDecided));
                RaiseActions();
            }
        }
    }

    /// <summary>
    /// Any state outside the listed cases falls back to the enum name instead of localized text.
    /// </summary>
    public string StateText => State switch
    {
        AgentChangeState.Draft => _localize("AiChangeStateDraft"),
        AgentChangeState.Submitted => _localize("AiChangeStateSubmitted"),
        AgentChangeState.Applied => _localize("AiChangeStateApplied"),
        AgentChangeState.Rejected => _localize("AiChangeStateRejected"),
        AgentChangeState.Reverted => _localize("AiChangeStateReverted"),
        AgentChangeState.ApplyFailed => _localize("AiChangeStateApplyFailed"),
        AgentChangeState.Stale => _localize("AiChangeStateStale"),
        _ => State.ToString(),
    };

    /// <summary>
    /// ApplyFailed, Stale, Draft and Submitted all count as undecided.
    /// </summary>
    public bool IsDecided => State is AgentChangeState.Applied or AgentChangeState.Rejected or AgentChangeState.Reverted;

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(IsIdle)); RaiseActions(); } }
    }

    public bool IsIdle => !IsBusy;

    public string? Message
    {
        get => _message;
        private set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(HasMessage)); }
    }

    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    public string? RejectReason
    {
        get => _rejectReason;
        set => SetProperty(ref _rejectReason, value);
    }

    public ReviewSection Section
    {
        get => _section;
        set { if (SetProperty(ref _section, value)) OnPropertyChanged(nameof(SectionName)); }
    }

    public string SectionName => Section.ToString();

    /// <summary>
    /// All three verification flags must be true. For example, a Submitted set with ModelValid true
    /// but PackageBuilt false cannot be applied, and ApplyBlockedReason then reports the build
    /// failure.
    /// </summary>
    public bool CanApply => IsIdle && State == AgentChangeState.Submitted &&
        Review.Verification is { ModelValidated: true, ModelValid: true, PackageBuilt: true };

    /// <summary>
    /// Rejecting is allowed from Draft as well as Submitted, although applying needs Submitted.
    /// </summary>
    public bool CanReject => IsIdle && State is AgentChangeState.Draft or AgentChangeState.Submitted;

    /// <summary>
    /// Checks the state first, then the verification flags in the order validated, valid, built,
    /// and returns the first blocking reason. It returns null only for a Submitted set with all
    /// flags true; IsBusy is not considered here.
    /// </summary>
    public string? ApplyBlockedReason
    {
        get
        {
            if (State == AgentChangeState.Applied) return _localize("AiReviewAlreadyApplied");
            if (State == AgentChangeState.Rejected) return _localize("AiReviewAlreadyRejected");
            if (State == AgentChangeState.Draft) return _localize("AiReviewNotSubmitted");
            // For ApplyFailed, the change set's own failure text is preferred over the generic
            // recovery message.
            if (State == AgentChangeState.ApplyFailed) return ChangeSet.FailureReason ?? _localize("AiReviewRecoveryRequired");
            if (State == AgentChangeState.Stale) return _localize("AiReviewStale");
            if (State == AgentChangeState.Reverted) return _localize("AiReviewAlreadyReverted");
            if (!Review.Verification.ModelValidated) return _localize("AiReviewNotValidated");
            if (!Review.Verification.ModelValid) return _localize("AiReviewValidationFailed");
            if (!Review.Verification.PackageBuilt) return _localize("AiReviewBuildFailed");
            return null;
        }
    }

    public IReadOnlyList<ReviewSection> VisibleSections
    {
        get
        {
            // Overview always comes first; the other sections follow in a fixed order, each added
            // when the review holds at least one entity of a matching type.
            var sections = new List<ReviewSection> { ReviewSection.Overview };
            if (Review.HasEntity("Screen") || Review.HasEntity("Node") || Review.HasEntity("NodeProperty") || Review.HasEntity("Layout") || Review.HasEntity("Binding") || Review.HasEntity("ProcessConnection")) sections.Add(ReviewSection.Screen);
            if (Review.HasEntity("Tag")) sections.Add(ReviewSection.Tags);
            if (Review.HasEntity("Device")) sections.Add(ReviewSection.Devices);
            if (Review.HasEntity("Connection")) sections.Add(ReviewSection.Connections);
            if (Review.HasEntity("Component") || Review.HasEntity("Faceplate")) sections.Add(ReviewSection.Components);
            if (Review.HasEntity("CommandMapping")) sections.Add(ReviewSection.Commands);
            if (Review.Verification is { ErrorCount: > 0 } || Review.Verification is { WarningCount: > 0 } || Findings.Count > 0) sections.Add(ReviewSection.Diagnostics);
            return sections;
        }
    }

    /// <summary>
    /// Merges validation diagnostics, apply diagnostics and an error built from FailureReason.
    /// Items with the same severity and message collapse to the first one, and errors sort before
    /// everything else. OrderBy is stable, so the original order holds within each group. An error
    /// and a warning with the same text are both kept.
    /// </summary>
    public IReadOnlyList<ProjectAgentDiagnostic> Findings =>
        ChangeSet.Validation.Diagnostics
            .Concat(ChangeSet.ApplyDiagnostics)
            .Concat(string.IsNullOrEmpty(ChangeSet.FailureReason)
                ? Array.Empty<ProjectAgentDiagnostic>()
                : [new ProjectAgentDiagnostic("AGENT_ACTION", "Error", ChangeSet.FailureReason!)])
            .DistinctBy(item => (item.Severity, item.Message))
            .OrderBy(item => item.Severity == "Error" ? 0 : 1)
            .ToArray();

    /// <summary>
    /// Each list counts one kind of change through the flag passed to GroupLines.
    /// </summary>
    public IReadOnlyList<string> CreatedLines => GroupLines(created: true);
    public IReadOnlyList<string> UpdatedLines => GroupLines(updated: true);
    public IReadOnlyList<string> DeletedLines => GroupLines(deleted: true);

    public bool HasCreated => CreatedLines.Count > 0;
    public bool HasUpdated => UpdatedLines.Count > 0;
    public bool HasDeleted => DeletedLines.Count > 0;
    public bool ShowNothingCreated => !HasCreated;

    /// <summary>
    /// Each verification key becomes a resource key by prefix, so a new key needs a matching
    /// resource entry.
    /// </summary>
    public IReadOnlyList<string> VerifiedLines => Review.Verification.Verified
        .Select(key => _localize("AiVerified_" + key)).ToArray();

    public IReadOnlyList<string> UnverifiedLines => Review.Verification.Unverified
        .Select(key => _localize("AiNotVerified_" + key)).ToArray();

    /// <summary>
    /// Risk is a flag set. None gives an empty title and exactly Layout gives the layout title; any
    /// other value, such as Layout combined with Control, gives the elevated title.
    /// </summary>
    public string RiskTitle => Review.Risk switch
    {
        ChangeSetRisk.None => string.Empty,
        ChangeSetRisk.Layout => _localize("AiRiskLayout"),
        _ => _localize("AiRiskElevated"),
    };

    public string RiskDetail
    {
        get
        {
            var lines = new List<string>();
            // Only the Control, Communication and Security flags add text, so a Layout-only risk
            // produces an empty detail.
            if (Review.Risk.HasFlag(ChangeSetRisk.Control)) lines.Add(_localize("AiRiskControl"));
            if (Review.Risk.HasFlag(ChangeSetRisk.Communication)) lines.Add(_localize("AiRiskCommunication"));
            if (Review.Risk.HasFlag(ChangeSetRisk.Security)) lines.Add(_localize("AiRiskSecurity"));
            return string.Join(" ", lines);
        }
    }

    /// <summary>
    /// Comes from the review's control or communication check, not from Risk, so it can be false
    /// while RiskTitle is not empty.
    /// </summary>
    public bool HasRisk => Review.TouchesControlOrCommunication;

    /// <summary>
    /// An empty Before is shown as a plain assignment of the new value, without an arrow.
    /// </summary>
    public IReadOnlyList<string> FieldChangeLines => Review.FieldChanges.Select(change =>
        string.IsNullOrEmpty(change.Before)
            ? $"{change.Owner} · {_localize("AiField_" + change.Field)}: {change.After}"
            : $"{change.Owner} · {_localize("AiField_" + change.Field)}: {change.Before} → {change.After}").ToArray();

    /// <summary>
    /// The value is appended when present, and the duration only for Pulse actions. For example,
    /// "P1.Start → Pulse → Q1 = 1 (500 ms)".
    /// </summary>
    public IReadOnlyList<string> CommandLines => Review.CommandChanges.Select(change =>
        $"{change.Owner}.{change.Command} → {change.ActionType} → {change.Target}" +
        (string.IsNullOrEmpty(change.Value) ? string.Empty : " = " + change.Value) +
        (change.ActionType == "Pulse" && change.DurationMs is { } duration ? $" ({duration} ms)" : string.Empty)).ToArray();

    public IReadOnlyList<string> ProgressLines => Review.Progress.Select(step =>
        (step.Done ? "✓" : "○") + " " + _localize("AiStep_" + step.Key) + (step.Count is { } count ? $" — {count}" : string.Empty)).ToArray();

    /// <summary>
    /// The creation time is converted from UTC to local time and formatted with the current
    /// culture's short date and time pattern.
    /// </summary>
    public IReadOnlyList<string> OverviewLines => new[]
    {
        _localize("AiReviewLabelAgent") + ": " + Review.AgentClient,
        _localize("AiReviewLabelChangeSet") + ": " + Review.ChangeSetId,
        $"{_localize("AiReviewLabelCreated")}: {Review.CreatedAtUtc.ToLocalTime():g}",
        _localize("AiReviewLabelState") + ": " + StateText,
        $"{_localize("AiReviewLabelOperations")}: {Review.OperationCount}",
    };

    public IReadOnlyList<string> AgentLimitationLines => Review.AgentLimitations;

    public bool HasAgentLimitations => Review.AgentLimitations.Count > 0;

    public string? PreviewScreenId => _previewScreenId;

    public bool CanPreview => _preview is not null && _previewScreenId is { Length: > 0 };

    public ImageSource? PreviewImage
    {
        get => _previewImage;
        private set { if (SetProperty(ref _previewImage, value)) OnPropertyChanged(nameof(HasPreviewImage)); }
    }

    public bool HasPreviewImage => _previewImage is not null;

    public string? PreviewError
    {
        get => _previewError;
        private set { if (SetProperty(ref _previewError, value)) OnPropertyChanged(nameof(HasPreviewError)); }
    }

    public bool HasPreviewError => !string.IsNullOrWhiteSpace(_previewError);

    /// <summary>A view of the changed screen, loaded from the candidate model, never from the project.</summary>
    public async Task RenderPreviewAsync(int width = 960, int height = 520, CancellationToken cancellationToken = default)
    {
        // Returns without setting PreviewError, so the view simply shows no preview.
        if (!CanPreview) return;
        try
        {
            // The screen is looked up again by id, because the change set may no longer contain
            // it.
            var project = _commands.ProjectFor(ChangeSet.Id);
            var screen = project.FindScreen(_previewScreenId!);
            if (screen is null)
            {
                PreviewError = _localize("AiPreviewScreenGone");
                return;
            }

            var scene = new RenderSceneProjector().Project(screen);
            // An empty PNG yields a null image, and the error is still cleared.
            PreviewImage = ToImage((await _preview!.RenderAsync(new ScreenPreviewRequest(scene, width, height), cancellationToken)).Png);
            PreviewError = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation propagates to the caller; any other failure becomes PreviewError and
            // the previous image stays.
            PreviewError = exception.Message;
        }
    }

    private static ImageSource? ToImage(byte[] png)
    {
        // An empty byte array yields no image rather than a decode error.
        if (png.Length == 0) return null;
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap read-only so
        // other threads can use it.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = new System.IO.MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Call after any change to ChangeSet; without it, bindings keep showing the old snapshot.
    /// </summary>
    public void Refresh()
    {
        Review = ChangeSetReviewBuilder.Of(ChangeSet);
        // The State setter only raises notices on a change, so RaiseActions at the end covers
        // verification changes made while the state stays the same.
        State = ChangeSet.State;
        OnPropertyChanged(nameof(Review));
        OnPropertyChanged(nameof(Findings));
        OnPropertyChanged(nameof(VisibleSections));
        OnPropertyChanged(nameof(ApplyBlockedReason));
        OnPropertyChanged(nameof(CreatedLines));
        OnPropertyChanged(nameof(UpdatedLines));
        OnPropertyChanged(nameof(DeletedLines));
        OnPropertyChanged(nameof(HasCreated));
        OnPropertyChanged(nameof(HasUpdated));
        OnPropertyChanged(nameof(HasDeleted));
        OnPropertyChanged(nameof(VerifiedLines));
        OnPropertyChanged(nameof(UnverifiedLines));
        OnPropertyChanged(nameof(RiskTitle));
        OnPropertyChanged(nameof(RiskDetail));
        OnPropertyChanged(nameof(HasRisk));
        OnPropertyChanged(nameof(FieldChangeLines));
        OnPropertyChanged(nameof(CommandLines));
        OnPropertyChanged(nameof(ProgressLines));
        OnPropertyChanged(nameof(OverviewLines));
        OnPropertyChanged(nameof(AgentLimitationLines));
        OnPropertyChanged(nameof(HasAgentLimitations));
        OnPropertyChanged(nameof(CanPreview));
        RaiseActions();
    }

    /// <summary>
    /// The first true flag decides which count is used; with no flag every count is 0 and all
    /// groups are filtered out. A group with Created 2 and Updated 0 appears only in CreatedLines,
    /// as "&lt;entity&gt; — 2".
    /// </summary>
    private IReadOnlyList<string> GroupLines(bool created = false, bool updated = false, bool deleted = false) =>
        Review.ChangedGroups
            .Select(group => new
            {
                group,
                Count = created ? group.Created : updated ? group.Updated : deleted ? group.Deleted : 0,
            })
            .Where(item => item.Count > 0)
            .Select(item => $"{_localize("AiEntity_" + item.group.EntityType)} — {item.Count}")
            .ToArray();

    public async Task<bool> ApplyAsync()
    {
        if (!CanApply)
        {
            // A blocked call explains why in Message, falling back to a generic text when no
            // reason applies.
            Message = ApplyBlockedReason ?? _localize("AiReviewActionUnavailable");
            return false;
        }

        // Setting busy re-announces CanApply and CanReject, which both turn false while the call
        // is awaited.
        IsBusy = true;
        try
        {
            // The current Windows user name is passed to the service with the change set id.
            var result = await _commands.ApplyChangeSetAsync(ChangeSet.Id, Environment.UserName);
            if (result.Success)
            {
                // The applied-operation count goes into the localized template, followed by each
                // apply diagnostic on its own line.
                Message = Format("AiReviewAppliedFormat", result.AppliedOperations.ToString()) +
                          (ChangeSet.ApplyDiagnostics.Count == 0 ? "" : "\n" + string.Join("\n", ChangeSet.ApplyDiagnostics.Select(d => d.Message)));
                Refresh();
                Decided?.Invoke();
                return true;
            }

            Message = result.Error ?? _localize("AiReviewApplyFailed");
            // When nothing was applied and the set did not move to ApplyFailed, the note says the
            // change was refused before any replay.
            if (ChangeSet.State != AgentChangeState.ApplyFailed && result.AppliedOperations == 0)
                Message += "\n" + _localize("AiReviewRefusedBeforeReplay");
            Refresh();
            return false;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Message = exception.Message;
            Refresh();
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported to the user as a message instead of being rethrown.
            Message = _localize("AiReviewCancelled");
            Refresh();
            return false;
        }
        finally
        {
            // Runs after Refresh, so the action flags are re-announced once more with busy
            // cleared.
            IsBusy = false;
        }
    }

    public bool Reject()
    {
        if (!CanReject)
        {
            Message = ApplyBlockedReason ?? _localize("AiReviewActionUnavailable");
            return false;
        }

        // RejectReason may be null; the service's message is shown only when rejection fails.
        if (_commands.RejectChangeSet(ChangeSet.Id, RejectReason, out var message))
        {
            Message = _localize("AiReviewRejected");
            Refresh();
            Decided?.Invoke();
            return true;
        }

        Message = message;
        Refresh();
        return false;
    }

    internal void ReportActionFailure(string message) => Message = message;

    /// <summary>
    /// Raised only after a successful apply or reject, once Refresh has run.
    /// </summary>
    public event Action? Decided;

    /// <summary>
    /// Replaces the literal "{0}" only; other braces in the resource text are left untouched,
    /// unlike string.Format.
    /// </summary>
    private string Format(string key, string value) => _localize(key).Replace("{0}", value, StringComparison.Ordinal);

    public bool ShowApplyBlocked => !CanApply;

    /// <summary>
    /// Called from the State and IsBusy setters and from Refresh, so every input that CanApply and
    /// CanReject depend on re-announces them.
    /// </summary>
    private void RaiseActions()
    {
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanReject));
        OnPropertyChanged(nameof(ShowApplyBlocked));
        OnPropertyChanged(nameof(ApplyBlockedReason));
    }
}
