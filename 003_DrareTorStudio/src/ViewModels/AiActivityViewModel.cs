/*
 * Turns agent change sets and activity signals into the state shown by an AI activity button.
 * Refresh reads both through the injected delegates and builds one review per change set. It sorts
 * the reviews newest first and splits them into the Pending, Active and History lists. It then
 * picks one status by priority (no project, attention or failed apply, pending reviews, recent
 * work, serving or connected, otherwise disconnected) and fills the texts through the localize
 * delegate. NoteSubmitted and LimitHistory both call Refresh, so the lists are cleared and rebuilt
 * each time rather than patched.
 */
using System.Collections.ObjectModel;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services.Agent;

namespace DrareTor.Studio.ViewModels;

public sealed class AiActivityViewModel : ObservableObject
{
    /// <summary>
    /// A tool call younger than this counts as ongoing work; a call 90 seconds ago gives Working,
    /// one 3 minutes ago does not.
    /// </summary>
    private static readonly TimeSpan WorkingWindow = TimeSpan.FromMinutes(2);
    private readonly Func<IReadOnlyList<AgentChangeSet>> _changeSets;
    private readonly Func<AiActivitySignals> _signals;
    private readonly Func<string, string> _localize;
    private readonly TimeProvider _clock;
    private AiActivityStatus _status;
    private string _statusText = string.Empty;
    private string _statusHint = string.Empty;
    private string? _attentionActionText;
    private string _lastActivityText = string.Empty;
    private DateTimeOffset? _lastActivityAtUtc;
    private ChangeSetReview? _lastCompleted;
    /// <summary>
    /// Caps how many finished reviews History keeps; it changes only through LimitHistory, which
    /// clamps it to 1..100.
    /// </summary>
    private int _historyLimit = 10;

    public ObservableCollection<ChangeSetReview> Pending { get; } = [];
    public ObservableCollection<ChangeSetReview> Active { get; } = [];
    public ObservableCollection<ChangeSetReview> History { get; } = [];

    public AiActivityViewModel(
        Func<IReadOnlyList<AgentChangeSet>> changeSets,
        Func<AiActivitySignals> signals,
        Func<string, string>? localize = null,
        TimeProvider? clock = null)
    {
        _changeSets = changeSets ?? throw new ArgumentNullException(nameof(changeSets));
        _signals = signals ?? throw new ArgumentNullException(nameof(signals));
        // Without a localizer each key is returned unchanged, so raw keys such as
        // "AiActivityReady" become the visible text.
        _localize = localize ?? (key => key);
        // The working-window check reads the current time from this provider; the system clock is
        // used when none is given.
        _clock = clock ?? TimeProvider.System;
    }

    public AiActivityStatus Status
    {
        get => _status;
        // StatusName is derived from Status, so its change is raised only when Status actually
        // changed value.
        private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(StatusName)); }
    }
    public string StatusName => Status.ToString();
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string StatusHint { get => _statusHint; private set => SetProperty(ref _statusHint, value); }
    public string? AttentionActionText { get => _attentionActionText; private set => SetProperty(ref _attentionActionText, value); }
    public int PendingCount => Pending.Count;
    public bool HasPending => PendingCount > 0;
    /// <summary>
    /// Empty when the count is zero, otherwise the count itself, so 3 pending reviews give "3".
    /// </summary>
    public string BadgeText => PendingCount == 0 ? string.Empty : PendingCount.ToString();
    public string ButtonText
    {
        get
        {
            var baseLabel = _localize("AiButtonLabel");
            // Only ReviewAvailable carries the count, for example the label followed by "● 2";
            // Ready and Disconnected show the bare label.
            return Status switch
            {
                AiActivityStatus.ReviewAvailable => $"{baseLabel} ● {PendingCount}",
                AiActivityStatus.Error => $"{baseLabel} ⚠",
                AiActivityStatus.Working => $"{baseLabel} ⋯",
                _ => baseLabel
            };
        }
    }
    public string ButtonToolTip => string.IsNullOrWhiteSpace(StatusHint)
        ? StatusText
        : StatusText + " — " + StatusHint;
    public DateTimeOffset? LastActivityAtUtc { get => _lastActivityAtUtc; private set => SetProperty(ref _lastActivityAtUtc, value); }
    public string LastActivityText { get => _lastActivityText; private set => SetProperty(ref _lastActivityText, value); }
    public ChangeSetReview? LastCompleted { get => _lastCompleted; private set => SetProperty(ref _lastCompleted, value); }
    /// <summary>
    /// Converts to the machine's local zone and uses the current culture's short time pattern.
    /// </summary>
    public string LastActivityTimeText => LastActivityAtUtc is { } when
        ? when.ToLocalTime().ToString("t")
        : string.Empty;

    /// <summary>
    /// Raised only from NoteSubmitted, after the lists have been rebuilt.
    /// </summary>
    public event Action<ChangeSetReview>? ReviewArrived;

    public void Refresh()
    {
        // Each delegate is read once per refresh, so every decision below works from the same
        // snapshot.
        var signals = _signals();
        // Sorting newest first makes index 0 the latest change set, which LastCompleted,
        // LastActivityAtUtc and DescribeLast all rely on.
        var reviews = _changeSets()
            .Select(changeSet => ChangeSetReviewBuilder.Of(changeSet, null))
            .OrderByDescending(review => review.CreatedAtUtc)
            .ToArray();

        Replace(Pending, reviews.Where(review => review.State == AgentChangeState.Submitted));
        Replace(Active, reviews.Where(review => review.State == AgentChangeState.Draft));
        // ApplyFailed and Canceled also count as finished, but only the newest _historyLimit of
        // these reviews are kept.
        Replace(History, reviews
            .Where(review => review.State is AgentChangeState.Applied
                or AgentChangeState.Rejected
                or AgentChangeState.Reverted
                or AgentChangeState.ApplyFailed
                or AgentChangeState.Canceled)
            .Take(_historyLimit));
        LastCompleted = reviews.FirstOrDefault(review =>
            review.State is AgentChangeState.Applied or AgentChangeState.Rejected);
        // Falls back to the last tool call time only when there are no change sets at all.
        LastActivityAtUtc = reviews.FirstOrDefault()?.CreatedAtUtc ?? signals.LastToolCallUtc;
        LastActivityText = DescribeLast(reviews, signals);
        // Raised by hand because this text is computed from LastActivityAtUtc, whose setter
        // notifies only its own name.
        OnPropertyChanged(nameof(LastActivityTimeText));

        // A Draft change set counts as work regardless of time; otherwise only a tool call within
        // WorkingWindow does.
        var working = Active.Count > 0 || (signals.LastToolCallUtc is { } last && _clock.GetUtcNow() - last < WorkingWindow);
        // The branches run in priority order: with no open project nothing else is reported, and
        // an error outranks pending reviews, which outrank ongoing work.
        if (!signals.ProjectOpen)
        {
            Status = AiActivityStatus.Disconnected;
            StatusText = _localize("AiActivityNoProject");
            StatusHint = _localize("AiActivityNoProjectHint");
            AttentionActionText = null;
        }
        else if (signals.NeedsAttention || reviews.Any(r => r.State == AgentChangeState.ApplyFailed))
        {
            Status = AiActivityStatus.Error;
            StatusText = _localize("AiActivityAttention");
            // An explicit attention message takes precedence; otherwise a failed apply gets the
            // recovery hint and any other attention gets the generic hint.
            StatusHint = signals.AttentionMessage
                ?? (reviews.Any(r => r.State == AgentChangeState.ApplyFailed)
                    ? _localize("AiReviewRecoveryRequired")
                    : _localize("AiActivityAttentionHint"));
            AttentionActionText = _localize("AiActivityActionFix");
        }
        else if (PendingCount > 0)
        {
            Status = AiActivityStatus.ReviewAvailable;
            StatusText = _localize("AiActivityReviewAvailable");
            // The plural text has its "{0}" replaced by the count, so 3 pending reviews put "3" in
            // its place.
            StatusHint = PendingCount == 1 ? _localize("AiActivityReviewOne") : Localize("AiActivityReviewMany", PendingCount.ToString());
            AttentionActionText = null;
        }
        else if (working)
        {
            Status = AiActivityStatus.Working;
            StatusText = _localize("AiActivityWorking");
            StatusHint = _localize("AiActivityWorkingHint");
            AttentionActionText = null;
        }
        else if (signals.BridgeServing || signals.ClientConnected)
        {
            Status = AiActivityStatus.Ready;
            StatusText = _localize("AiActivityReady");
            StatusHint = _localize("AiActivityReadyHint");
            AttentionActionText = null;
        }
        else
        {
            Status = AiActivityStatus.Disconnected;
            StatusText = _localize("AiActivityDisconnected");
            StatusHint = _localize("AiActivityDisconnectedHint");
            AttentionActionText = null;
        }

        // These values are computed from Pending and Status and have no setters, so they are
        // announced after every refresh.
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(ButtonText));
        OnPropertyChanged(nameof(ButtonToolTip));
    }

    /// <summary>
    /// Refresh runs first so the new set can be found in Pending by an ordinal Id match. If it is
    /// not there, for example because its state is not Submitted, a review is built straight from
    /// it so the event still fires.
    /// </summary>
    public void NoteSubmitted(AgentChangeSet changeSet)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        Refresh();
        var review = Pending.FirstOrDefault(item => string.Equals(item.ChangeSetId, changeSet.Id, StringComparison.Ordinal))
            ?? ChangeSetReviewBuilder.Of(changeSet, null);
        ReviewArrived?.Invoke(review);
    }

    public void LimitHistory(int count)
    {
        // Out-of-range values are clamped, so 0 becomes 1 and 500 becomes 100; the refresh applies
        // the new cap at once.
        _historyLimit = Math.Clamp(count, 1, 100);
        Refresh();
    }

    /// <summary>
    /// Describes the newest review as its client and state; with no reviews, text appears only if a
    /// tool call has been recorded.
    /// </summary>
    private string DescribeLast(IReadOnlyList<ChangeSetReview> reviews, AiActivitySignals signals)
    {
        var review = reviews.FirstOrDefault();
        if (review == null)
        {
            return signals.LastToolCallUtc != null
                ? _localize("AiActivityNoWorkYet")
                : string.Empty;
        }

        return review.AgentClient + " · " + StateText(review.State);
    }

    /// <summary>
    /// States with no entry here, such as ApplyFailed and Canceled, fall back to the enum name.
    /// </summary>
    private string StateText(AgentChangeState state) => state switch
    {
        AgentChangeState.Draft => _localize("AiChangeStateDraft"),
        AgentChangeState.Submitted => _localize("AiChangeStateSubmitted"),
        AgentChangeState.Applied => _localize("AiChangeStateApplied"),
        AgentChangeState.Rejected => _localize("AiChangeStateRejected"),
        AgentChangeState.Reverted => _localize("AiChangeStateReverted"),
        _ => state.ToString()
    };

    /// <summary>
    /// Only the "{0}" placeholder is filled; any other format items stay as written.
    /// </summary>
    private string Localize(string key, string value) =>
        _localize(key).Replace("{0}", value, StringComparison.Ordinal);

    /// <summary>
    /// Clear raises a reset and each Add raises its own notification, so bound views rebuild from
    /// the new items.
    /// </summary>
    private static void Replace(ObservableCollection<ChangeSetReview> target, IEnumerable<ChangeSetReview> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }
}
