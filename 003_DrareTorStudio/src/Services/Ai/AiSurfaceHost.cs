/*
 * Opens the AI activity window and the change-set review window for the Studio, and exposes the
 * commands that open them. ForStudio builds every dependency from the Studio view model, the
 * bridge, the command service and the session registry, and passes the host only delegates, so the
 * project id and the pending count are read fresh on each call. OpenActivity and OpenReview each
 * keep one live window in a field that the window's Closed handler clears again. The activity
 * window calls back into OpenReview and the diagnostics command, and a decision in the review
 * window refreshes the activity view model. A failure while opening goes to the report delegate
 * and the method returns null.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.Services.Preview;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Ai;

/// <summary>
/// Opens the AI activity window and the pending change-set review window.
///
/// Each surface is a single instance that is raised when already open and replaced
/// — never duplicated — when reopened. Reopening the review window for the same
/// change set raises the existing one instead of prompting again.
/// </summary>
public sealed class AiSurfaceHost
{
  private readonly Func<Window?> _owner;
  private readonly Func<AiActivityViewModel> _activity;
  /// <summary>
  /// Maps a requested review, or null for "the first submitted one", to a view model; a null result
  /// means there is nothing to review.
  /// </summary>
  private readonly Func<ChangeSetReview?, ChangeSetReviewViewModel?> _review;
  private readonly Action _settings;
  private readonly Action _diagnostics;
  /// <summary>
  /// Receives an event name, the exception and the current project id whenever opening a window
  /// throws.
  /// </summary>
  private readonly Action<string, Exception?, string?> _report;
  private readonly Func<string?> _projectId;

  private AiActivityWindow? _activityWindow;
  private AiReviewWindow? _reviewWindow;

  public AiSurfaceHost(
      Func<Window?> owner,
      Func<AiActivityViewModel> activity,
      Func<ChangeSetReview?, ChangeSetReviewViewModel?> review,
      Action settings,
      Action diagnostics,
      Func<string?> projectId,
      Action<string, Exception?, string?>? report = null)
  {
    _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    _activity = activity ?? throw new ArgumentNullException(nameof(activity));
    _review = review ?? throw new ArgumentNullException(nameof(review));
    _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
    _projectId = projectId ?? throw new ArgumentNullException(nameof(projectId));
    // When no report delegate is given, DefaultReport logs the error and shows a warning box.
    _report = report ?? DefaultReport;

    OpenActivityCommand = new RelayCommand(() => OpenActivity());
    // The can-execute check reads PendingCount, which calls the activity delegate again on every
    // evaluation.
    OpenPendingCommand = new RelayCommand(
        () => OpenActivity(AiActivitySection.Pending),
        () => PendingCount > 0);
    OpenSettingsCommand = new RelayCommand(_settings);
    OpenDiagnosticsCommand = new RelayCommand(_diagnostics);
  }

  public ICommand OpenActivityCommand { get; }

  public ICommand OpenPendingCommand { get; }

  public ICommand OpenSettingsCommand { get; }

  public ICommand OpenDiagnosticsCommand { get; }

  public AiActivityWindow? ActivityWindow => _activityWindow;

  public AiReviewWindow? ReviewWindow => _reviewWindow;

  public int PendingCount => _activity().PendingCount;

  /// <summary>
  /// The AI surfaces of the Studio window <paramref name="owner"/>: the activity window
  /// over the change sets of <paramref name="commands"/>, the review window for one of
  /// them, and the external AI connection panel (settings, and diagnostics with the
  /// technical log open) over <paramref name="bridge"/>.
  /// </summary>
  public static AiSurfaceHost ForStudio(
      Window owner,
      StudioViewModel studio,
      IAgentBridgeHost bridge,
      IProjectCommandService commands,
      AgentSessionRegistry sessions)
  {
    ArgumentNullException.ThrowIfNull(studio);
    ArgumentNullException.ThrowIfNull(bridge);
    ArgumentNullException.ThrowIfNull(commands);
    ArgumentNullException.ThrowIfNull(sessions);

    // Rebuilt on every call, so the connection view model always sees the current project; the id
    // and file path are null while no project is open, and a missing context token becomes an
    // empty string.
    StudioConnectionFacts Facts() => new(
        studio.IsProjectOpen,
        studio.IsProjectOpen ? studio.ProjectId : null,
        studio.IsProjectOpen ? studio.ProjectFilePath : null,
        studio.ProjectContextToken ?? string.Empty,
        studio.AiWorkspaceRoot,
        studio.AiWorkspace?.Success == true,
        studio.AiWorkspace?.Error);

    var service = new ExternalAiConnectionService(
        bridge,
        new CodexLaunchService(),
        () => DrareTorConnectorLocation.Path()!,
        sessions: sessions.Snapshot,
        currentContextToken: () => studio.ProjectContextToken,
        prepareWorkspace: force => studio.IsProjectOpen
            ? new AgentWorkspacePreparer().Prepare(studio.ProjectId, studio.ProjectFilePath, studio.ProjectName, force)
            : null!);
    // Created lazily on first use and then shared by the connection panel and the activity
    // signals, so both report the same connection state.
    ExternalAiConnectionViewModel? connection = null;
    ExternalAiConnectionViewModel Connection() =>
        connection ??= new ExternalAiConnectionViewModel(service, Facts, preferredClientId: service.Preferences.PreferredClientId);

    AgentReviewWindow? panel = null;
    void OpenPanel(bool technical)
    {
      // A panel that was closed, or never loaded, is replaced; the Closed handler clears the
      // captured variable so the next call builds a fresh one.
      if (panel is null || !panel.IsLoaded)
      {
        panel = new AgentReviewWindow(new AgentReviewViewModel(commands, sessions, Connection())) { Owner = owner };
        panel.Closed += (_, _) => panel = null;
        panel.Show();
      }

      // Diagnostics opens the same panel as settings and only adds the technical details on top.
      if (technical)
      {
        panel.ViewModel.Connection.RevealTechnicalDetails();
      }

      panel.Activate();
    }

    var activity = new AiActivityViewModel(
        () => commands.ChangeSets,
        () =>
        {
          // The signals are worked out each time the activity view model asks for them. Attention
          // is raised only for the four setup, launch and outdated-connector states, and only then
          // is the status hint passed on. The last-activity time counts only sessions with at
          // least one tool call; with none, Max over the empty nullable sequence yields null.
          var live = sessions.Snapshot();
          var state = Connection().State;
          var attention = state is ExternalAiState.SetupError or ExternalAiState.LaunchError
              or ExternalAiState.ConnectorOutdated or ExternalAiState.ActiveConnectorOutdated;
          return new AiActivitySignals(
              studio.IsProjectOpen,
              bridge.IsRunning,
              live.Count > 0,
              attention,
              attention ? Connection().StatusHint : null,
              live.Where(session => session.ToolCallCount > 0)
                  .Select(session => (DateTimeOffset?)session.LastActivityUtc)
                  .Max());
        },
        LocalizationService.Get);
    // One renderer shared by every review view model this host creates.
    var preview = new ScreenPreviewRenderer((width, height) => new WpfPreviewSurface(width, height));

    return new AiSurfaceHost(
        () => owner,
        () => activity,
        review =>
        {
          // A null review picks the first change set in the Submitted state; otherwise the change
          // set is matched by id with an ordinal comparison. When nothing matches, no view model
          // is made and OpenReview opens nothing.
          var changeSet = review is null
              ? commands.ChangeSets.FirstOrDefault(item => item.State == AgentChangeState.Submitted)
              : commands.ChangeSets.FirstOrDefault(item => string.Equals(item.Id, review.ChangeSetId, StringComparison.Ordinal));
          return changeSet is null
              ? null
              : new ChangeSetReviewViewModel(changeSet, commands, LocalizationService.Get, preview);
        },
        () => OpenPanel(technical: false),
        () => OpenPanel(technical: true),
        () => studio.IsProjectOpen ? studio.ProjectId : null);
  }

  /// <summary>
  /// An explicit section is kept as requested. For Default, the result is Pending when any change
  /// set is pending and Active otherwise.
  /// </summary>
  private static AiActivitySection Resolve(AiActivitySection requested, AiActivityViewModel viewModel)
  {
    return requested switch
    {
      AiActivitySection.Pending => AiActivitySection.Pending,
      AiActivitySection.Active => AiActivitySection.Active,
      AiActivitySection.History => AiActivitySection.History,
      _ => viewModel.PendingCount > 0
        ? AiActivitySection.Pending
        : viewModel.Status == AiActivityStatus.Working
          ? AiActivitySection.Active
          : AiActivitySection.Active,
    };
  }

  /// <summary>
  /// Opens, or raises, the activity window on the requested section.
  /// </summary>
  public AiActivityWindow? OpenActivity(AiActivitySection section = AiActivitySection.Default)
  {
    try
    {
      // The view model is refreshed before Resolve so that the pending count it reads is current.
      var viewModel = _activity();
      viewModel.Refresh();
      var target = Resolve(section, viewModel);

      // An open window is reused: it is restored if minimized, shown, brought to front and
      // switched to the target section.
      if (_activityWindow is not null && _activityWindow.IsLoaded)
      {
        if (_activityWindow.WindowState == WindowState.Minimized)
        {
          _activityWindow.WindowState = WindowState.Normal;
        }

        _activityWindow.Show();
        _activityWindow.Activate();
        _activityWindow.SelectSection(target);
        return _activityWindow;
      }

      // The new window routes settings, review requests and the attention action back through this
      // host's commands and OpenReview.
      var window = new AiActivityWindow(viewModel, () => OpenSettingsCommand.Execute(null));
      window.ReviewRequested += review => OpenReview(review);
      window.OpenAttentionAction += () => OpenDiagnosticsCommand.Execute(null);
      window.Closed += (_, _) => _activityWindow = null;

      Attach(window);
      window.Show();
      // The section is selected only after Show.
      window.SelectSection(target);
      window.Activate();
      // The field is set only after the window is shown.
      _activityWindow = window;
      return window;
    }
    catch (Exception exception) when (exception is not OperationCanceledException)
    {
      _report("AiSurfaceOpenFailed", exception, _projectId());
      return null;
    }
  }

  /// <summary>
  /// Opens, or raises, the review window. A change set whose review window is
  /// already open for that same change set is raised, not opened again.
  /// </summary>
  public ChangeSetReviewViewModel? OpenReview(ChangeSetReview? review)
  {
    try
    {
      var viewModel = _review(review);
      if (viewModel is null)
      {
        return null;
      }

      // Only a loaded window for the same change set id, compared ordinally, is reused. In that
      // case its own view model is refreshed and returned, and the one just built is not used.
      if (_reviewWindow is not null
          && _reviewWindow.IsLoaded
          && string.Equals(
              _reviewWindow.ViewModel.ChangeSet.Id,
              viewModel.ChangeSet.Id,
              StringComparison.Ordinal))
      {
        if (_reviewWindow.WindowState == WindowState.Minimized)
        {
          _reviewWindow.WindowState = WindowState.Normal;
        }

        _reviewWindow.ViewModel.Refresh();
        _reviewWindow.Show();
        _reviewWindow.Activate();
        return _reviewWindow.ViewModel;
      }

      // A window for a different change set is closed first; its Closed handler clears the field
      // before the replacement is stored.
      _reviewWindow?.Close();

      var window = new AiReviewWindow(viewModel);
      // After a decision the activity view model is refreshed, so the pending count and the
      // Pending command's state follow.
      window.Decided += () => _activity().Refresh();
      window.Closed += (_, _) => _reviewWindow = null;

      Attach(window);
      window.Show();
      window.Activate();
      _reviewWindow = window;
      return viewModel;
    }
    catch (Exception exception) when (exception is not OperationCanceledException)
    {
      _report("AiReviewOpenFailed", exception, _projectId());
      return null;
    }
  }

  private void Attach(Window window)
  {
    var owner = _owner();
    // The owner is set only when one exists and it is not the window itself, because a window
    // cannot own itself.
    if (owner is not null && !ReferenceEquals(owner, window))
    {
      window.Owner = owner;
    }
  }

  /// <summary>
  /// Writes an error entry under the "Agent" category with the project id, then shows a localized
  /// warning.
  /// </summary>
  private static void DefaultReport(string eventName, Exception? exception, string? projectId)
  {
    StudioDiagnostics.Current.Error(
        "Agent",
        eventName,
        "An AI surface could not be opened.",
        exception,
        projectId: projectId);
    MessageBox.Show(
        LocalizationService.Get("AiSurfaceOpenFailedMessage"),
        LocalizationService.Get("AiActivityTitle"),
        MessageBoxButton.OK,
        MessageBoxImage.Warning);
  }
}
