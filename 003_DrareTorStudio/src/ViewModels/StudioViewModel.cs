/*
 * Holds the main studio window state: the open project workspace, its documents and tree,
 * undo/redo history, online tag monitoring, runtime preview and deployment status. The constructor
 * takes each optional collaborator as given or builds a default one. It subscribes to runtime-exit
 * and online-session events, loads settings, and applies language and theme. It then fills every
 * status string with localized text, creates an untitled workspace, wires the deployment view
 * model to build and online callbacks, and creates the commands. Project context tokens combine a
 * per-instance run id with a generation counter that advances each time a project context is
 * adopted or retired.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using DrareTor.Studio.Infrastructure;
using DrareTor.MetaML;
using DrareTor.ProjectModel;
using DrareTor.ProjectCompiler;
using DrareTor.ProjectSystem;
using DrareTor.Runtime.Core;
using DrareTor.Studio.Services;
using DrareTor.Studio.Services.Agent;

namespace DrareTor.Studio.ViewModels;

public sealed partial class StudioViewModel : ObservableObject
{
    private readonly ProjectDirectoryService _projectService;
    private readonly ScreenMetaMlSerializer _screenSerializer;
    private readonly IProjectDialogService _dialogs;
    private readonly StudioSettingsService _settingsService;
    private readonly StudioRecoveryService _recoveryService;
    private readonly DrareTor.ProjectCompiler.ProjectCompiler _compiler;
    private readonly StudioRuntimeController _runtimeController;
    private readonly StudioOnlineSession _onlineSession;
    private readonly StudioDeploymentService _deploymentService;
    private readonly IRuntimeSecretStore _runtimeSecretStore;
    private readonly IAgentWorkspacePreparer _agentWorkspace;
    private readonly IRuntimeManagementClient _runtimeManagementClient;
    /// <summary>
    /// Two separate one-slot semaphores: each admits one holder at a time, and holding one does not
    /// block the other.
    /// </summary>
    private readonly SemaphoreSlim _autosaveGate = new(1, 1);
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private long _workspaceRevision;
    private long _structureRevision;
    /// <summary>
    /// Undo and redo are last-in-first-out stacks, so the most recent entry is always the next one
    /// taken.
    /// </summary>
    private readonly Stack<ProjectHistoryEntry> _projectUndo = new();
    private readonly Stack<ProjectHistoryEntry> _projectRedo = new();
    private readonly HashSet<DocumentViewModel> _workspaceDocuments = new();
    /// <summary>
    /// Set true by AdoptProjectContext and false by RetireProjectContext; both then re-query the
    /// undo and redo commands.
    /// </summary>
    private bool _projectHistoryActive;
    private bool _synchronizingDocuments;
    /// <summary>
    /// Ordinal comparers make these id lookups case-sensitive and culture-independent, so "Tag1"
    /// and "tag1" are different keys.
    /// </summary>
    private readonly Dictionary<string, ProjectTreeItemViewModel> _onlineTagItems = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ProjectTreeItemViewModel> _onlineVariableItems = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ProjectTreeItemViewModel> _onlineSystemVariableItems = new(StringComparer.Ordinal);
    private readonly HashSet<string> _forcedOnlineTagIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Commands are also kept as concrete fields because the ICommand properties do not expose
    /// RaiseCanExecuteChanged; the IsProjectOpen setter uses _closeProjectCommand this way.
    /// </summary>
    private readonly RelayCommand _undoCommand;
    private readonly RelayCommand _redoCommand;
    private readonly RelayCommand<DocumentViewModel> _closeDocumentCommand;
    private readonly RelayCommand<DocumentViewModel> _closeOtherDocumentsCommand;
    private readonly RelayCommand<DocumentViewModel> _toggleDocumentPinCommand;
    private readonly AsyncRelayCommand _closeProjectCommand;
    private ProjectWorkspace _workspace;
    private string _projectName = string.Empty;
    private string _projectLocation = string.Empty;
    private string _runtimeStatus = string.Empty;
    private string _outputText = string.Empty;
    private string _componentFilter = string.Empty;
    private string _globalSearchText = string.Empty;
    private DocumentViewModel? _selectedDocument;
    private StudioSearchResultViewModel? _selectedSearchResult;
    private string _deploymentStatus = string.Empty;
    private string _lastReleaseDirectory = string.Empty;
    private string _deploymentHost = "127.0.0.1";
    private string _deploymentPort = "5080";
    /// <summary>
    /// Dash placeholders are replaced in the constructor, which assigns localized "not checked" or
    /// "no release" text to the matching check properties.
    /// </summary>
    private string _deploymentReleaseCheck = "—";
    private string _deploymentServiceCheck = "—";
    private string _deploymentPortCheck = "—";
    private string _deploymentActionCheck = "—";
    private string _deploymentInstallReason = string.Empty;
    private string _deploymentBackupReason = string.Empty;
    private string _deploymentRollbackReason = string.Empty;
    private string _deploymentRestoreReason = string.Empty;
    private string _lastDeploymentLogPath = string.Empty;
    private bool _canInstallRelease;
    private bool _canBackupRuntime;
    private bool _canRollbackRuntime;
    private bool _canRestoreRuntime;
    private bool _isRuntimeRunning;
    private bool _isOnlineConnected;
    private StudioOnlineConnectionScope _onlineConnectionScope;
    private int _forcedTagCount;
    private string _onlineConnectionStatus = string.Empty;
    private RuntimePreviewState _runtimePreviewState;
    private string _runtimeUrl = "http://127.0.0.1:5081";
    private bool _initialized;
    private bool _projectStructureDirty;
    private bool _isOperationInProgress;
    private double _operationProgress;
    private string _operationStatus = string.Empty;
    private bool _isProjectOpen;
    private bool _isStartPageAnimationEnabled;
    private bool _restoreProjectTreeState;
    /// <summary>
    /// A fresh GUID per instance in "N" format (32 hex digits, no hyphens) prefixes every
    /// ProjectContextToken, so tokens from two view-model instances never share a prefix.
    /// </summary>
    private readonly string ProjectContextRun = Guid.NewGuid().ToString("N");

    internal long WorkspaceRevision => _workspaceRevision;

    /// <summary>
    /// Every parameter from the compiler onward is optional, and a null argument is replaced by a
    /// default instance further down.
    /// </summary>
    public StudioViewModel(
        ProjectDirectoryService projectService,
        ScreenMetaMlSerializer screenSerializer,
        IProjectDialogService dialogs,
        StudioSettingsService settingsService,
        StudioRecoveryService recoveryService,
        DrareTor.ProjectCompiler.ProjectCompiler? compiler = null,
        StudioRuntimeController? runtimeController = null,
        StudioDeploymentService? deploymentService = null,
        StudioOnlineSession? onlineSession = null,
        IRuntimeManagementClient? runtimeManagementClient = null,
        IRuntimeSshDeploymentService? runtimeSshDeploymentService = null,
        IRuntimeSecretStore? runtimeSecretStore = null,
        IAgentWorkspacePreparer? agentWorkspace = null)
    {
        _projectService = projectService;
        _screenSerializer = screenSerializer;
        _dialogs = dialogs;
        _settingsService = settingsService;
        _recoveryService = recoveryService;
        _compiler = compiler ?? new DrareTor.ProjectCompiler.ProjectCompiler();
        _runtimeController = runtimeController ?? new StudioRuntimeController();
        // Subscribed on whichever controller is used, injected or default, so a runtime exit
        // always reaches this view model.
        _runtimeController.RuntimeExited += OnRuntimeExited;
        // The provider is static and reads ControlToken at each call, not once here, so callers
        // get the controller's current token; a later-constructed view model overwrites this
        // assignment.
        RuntimeTagDiagnosticService.AccessTokenProvider = () => _runtimeController.ControlToken;
        _onlineSession = onlineSession ?? new StudioOnlineSession();
        _onlineSession.TagStateChanged += OnOnlineTagStateChanged;
        _onlineSession.VariableStateChanged += OnOnlineVariableStateChanged;
        _onlineSession.SystemVariableStateChanged += OnOnlineSystemVariableStateChanged;
        _onlineSession.StatusChanged += OnOnlineStatusChanged;
        _onlineSession.ConnectionMessageChanged += OnOnlineConnectionMessageChanged;
        _deploymentService = deploymentService ?? new StudioDeploymentService();
        // The secret store is resolved before the management client and SSH services below,
        // because both receive it.
        _runtimeSecretStore = runtimeSecretStore ?? new DeferredRuntimeSecretStore();
        _agentWorkspace = agentWorkspace ?? new AgentWorkspacePreparer();
        // Settings are loaded once; the property has no setter, so later changes mutate this same
        // object.
        Settings = _settingsService.Load();
        _isStartPageAnimationEnabled = Settings.EnableStartPageAnimation;
        LocalizationService.Apply(Settings.Language);
        // Theme names parse case-insensitively; any value that fails to parse falls back to
        // StudioTheme.Light.
        ThemeService.Apply(
            Enum.TryParse<StudioTheme>(Settings.Theme, ignoreCase: true, out var theme) ? theme : StudioTheme.Light,
            AmbientFocusPalettes.Normalize(Settings.FluidPalette));
        ProjectLocation = L("NotSaved");
        RuntimeStatus = L("RuntimePreviewStopped");
        OnlineConnectionStatus = L("OnlineOffline");
        OutputText = L("OutputReady");
        DeploymentStatus = L("DeploymentReady");
        DeploymentReleaseCheck = L("DeploymentNoRelease");
        DeploymentServiceCheck = L("DeploymentNotChecked");
        DeploymentPortCheck = L("DeploymentNotChecked");
        DeploymentActionCheck = L("DeploymentNotChecked");
        DeploymentInstallReason = L("DeploymentActionUnavailable");
        DeploymentBackupReason = L("DeploymentActionUnavailable");
        DeploymentRollbackReason = L("DeploymentActionUnavailable");
        DeploymentRestoreReason = L("DeploymentActionUnavailable");
        // A placeholder workspace guarantees _workspace is non-null, which ProjectStyle,
        // ProjectId, HmiVariables and similar members depend on before a real project opens.
        _workspace = _projectService.Create("untitled_project", "Untitled Project");
        _runtimeManagementClient = runtimeManagementClient ?? new RuntimeManagementClient(_runtimeSecretStore);
        var runtimeSsh = runtimeSshDeploymentService ?? new RuntimeSshDeploymentService(
            new RuntimeSshBootstrapService(_runtimeSecretStore));
        // The deployment view model works only through these delegates: build a package, confirm
        // an operation, store SSH and management fingerprints, connect online, disconnect and
        // localize text.
        RuntimeDeployment = new RuntimeDeploymentViewModel(
            _runtimeManagementClient,
            runtimeSsh,
            async cancellationToken =>
            {
                // Cancellation is checked only before the build starts. A null build result yields
                // a null package path through the ?. operator.
                cancellationToken.ThrowIfCancellationRequested();
                // We intentionally do not pass the operation token to native packaging;
                // compilation must finish or surface its own failure without UI-side cancellation.
                return (await BuildProjectAsync(showSuccessStatus: false, reportProblems: true))?.PackagePath;
            },
            _dialogs.ConfirmDeploymentOperation,
            SaveRuntimeTargetSshFingerprintAsync,
            SaveRuntimeTargetManagementFingerprintAsync,
            ConnectRuntimeTargetOnlineAsync,
            async cancellationToken =>
            {
                // Cancellation is honored only before disconnecting; once started, the disconnect
                // runs to completion with its status shown.
                cancellationToken.ThrowIfCancellationRequested();
                await DisconnectOnlineCoreAsync(showStatus: true);
            },
            key => L(key));

        NewProjectCommand = CreateAsyncCommand(NewProjectAsync);
        OpenProjectCommand = CreateAsyncCommand(OpenProjectAsync);
        // Built directly rather than through CreateAsyncCommand so it can carry an IsProjectOpen
        // guard; errors are passed to ReportOperationError.
        _closeProjectCommand = new AsyncRelayCommand(CloseProjectAsync, () => IsProjectOpen, ReportOperationError);
        CloseProjectCommand = _closeProjectCommand;
        SaveCommand = CreateAsyncCommand(async () => await SaveProjectCoreAsync(showSuccessStatus: true));
        BuildCommand = CreateAsyncCommand(async () => await BuildProjectAsync(showSuccessStatus: true, reportProblems: true));
        RunCommand = CreateAsyncCommand(RunPreviewAsync);
        GoOnlineCommand = CreateAsyncCommand(GoOnlineAsync);
        ExitOnlineCommand = CreateAsyncCommand(DisconnectOnlineAsync);
        ApplyRuntimeConfigurationCommand = CreateAsyncCommand(ApplyRuntimeConfigurationAsync);
        StopPreviewCommand = CreateAsyncCommand(StopPreviewAsync);
        RestartRuntimeCommand = CreateAsyncCommand(RestartRuntimeAsync);
        InsertPaletteItemCommand = new RelayCommand<PaletteItemViewModel>(InsertPaletteItem);
        BuildReleaseCommand = CreateAsyncCommand(BuildReleaseAsync);
        InstallReleaseCommand = CreateAsyncCommand(InstallReleaseAsync);
        BackupRuntimeCommand = CreateAsyncCommand(BackupRuntimeAsync);
        RollbackRuntimeCommand = CreateAsyncCommand(RollbackRuntimeAsync);
        RestoreRuntimeCommand = CreateAsyncCommand(RestoreRuntimeAsync);
        RefreshDeploymentStatusCommand = CreateAsyncCommand(RefreshDeploymentStatusAsync);
        // Both folder commands read the last release or log path when they run, not when they are
        // created.
        OpenReleaseFolderCommand = new RelayCommand(() => _deploymentService.OpenReleaseDirectory(LastReleaseDirectory));
        OpenDeploymentLogCommand = new RelayCommand(() => _deploymentService.OpenLogDirectory(LastDeploymentLogPath));
        OpenRuntimeBrowserCommand = CreateAsyncCommand(OpenRuntimeBrowserAsync);
        OpenRuntimeDiagnosticsCommand = new RelayCommand(() => RuntimeDiagnosticsRequested?.Invoke(this, EventArgs.Empty));
        // Documents may hold closed documents; this view exposes only those whose IsOpen is true
        // at the time the view filters.
        var documentsView = new ListCollectionView(Documents);
        documentsView.Filter = item => item is DocumentViewModel document && document.IsOpen;
        OpenDocumentsView = documentsView;
        Documents.CollectionChanged += (_, _) => OnDocumentsCollectionChanged();
        _closeDocumentCommand = new RelayCommand<DocumentViewModel>(CloseDocument, CanCloseDocument);
        _closeOtherDocumentsCommand = new RelayCommand<DocumentViewModel>(CloseOtherDocuments, CanCloseOtherDocuments);
        // Pinning is allowed for any document in Documents, open or closed.
        _toggleDocumentPinCommand = new RelayCommand<DocumentViewModel>(ToggleDocumentPin, document => Documents.Contains(document));
        CloseDocumentCommand = _closeDocumentCommand;
        CloseOtherDocumentsCommand = _closeOtherDocumentsCommand;
        ToggleDocumentPinCommand = _toggleDocumentPinCommand;
        _undoCommand = new RelayCommand(Undo, CanUndo);
        _redoCommand = new RelayCommand(Redo, CanRedo);
        UndoCommand = _undoCommand;
        RedoCommand = _redoCommand;
        // Grouping is added to the default view, so every binding that uses Components without its
        // own view sees palette items grouped by Category.
        CollectionViewSource.GetDefaultView(Components).GroupDescriptions.Add(new PropertyGroupDescription(nameof(PaletteItemViewModel.Category)));

        // Order matters: the placeholder workspace is loaded first, then IsProjectOpen is forced
        // false so it is not shown as an open project. Because the setter returns early when the
        // value is unchanged, this raises notifications only if loading set it true.
        RefreshRecentProjects();
        LoadWorkspace(_workspace);
        IsProjectOpen = false;
        ScheduleInitialization();
    }

    public event EventHandler<BottomPanelRequestedEventArgs>? BottomPanelRequested;
    public event EventHandler<RuntimeBrowserRequestedEventArgs>? RuntimeBrowserRequested;
    public event EventHandler? RuntimeDiagnosticsRequested;
    public event EventHandler<DocumentViewModel>? VisualPreviewRequested;

    public StudioSettings Settings { get; }
    /// <summary>
    /// Rebuilt from Settings on every read; nothing notifies on its own when Settings change, which
    /// is what NotifyDesignerPreferencesChanged is for.
    /// </summary>
    public DesignerMoveSnapOptions MoveSnapOptions => DesignerMoveSnapOptions.From(Settings);

    /// <summary>
    /// Call after changing designer settings: bindings re-read MoveSnapOptions, and the settings
    /// are then persisted.
    /// </summary>
    internal void NotifyDesignerPreferencesChanged()
    {
        OnPropertyChanged(nameof(MoveSnapOptions));
        PersistSettings();
    }
    public RuntimeDeploymentViewModel RuntimeDeployment { get; }
    public IRuntimeSecretStore RuntimeSecretStore => _runtimeSecretStore;
    public IRuntimeManagementClient RuntimeManagementClient => _runtimeManagementClient;
    public ProjectStyleProfile ProjectStyle => _workspace.Project.Style;
    /// <summary>
    /// A new array on each read: project-level variables first, then each document's screen
    /// variables in Documents order, with no duplicate removal.
    /// </summary>
    public IReadOnlyList<HmiVariableDefinition> HmiVariables =>
        _workspace.Project.HmiVariables.Concat(Documents.SelectMany(document => document.Screen.HmiVariables)).ToArray();

    public IReadOnlyDictionary<string, RuntimeHmiVariableValue> OnlineVariableStates => _onlineSession.VariableStates;
    public IReadOnlyDictionary<string, RuntimeValue> OnlineSystemVariableStates => _onlineSession.SystemVariableStates;

    /// <summary>
    /// Replaces all HMI variables at once. The call does nothing but report XmlDraftConflictMessage
    /// if any document holds unaccepted XML edits, so a draft is never overwritten.
    /// </summary>
    public void ApplyHmiVariables(IEnumerable<HmiVariableDefinition> variables)
    {
        if (Documents.Any(document => document.HasUnacceptedXmlChanges))
        {
            OutputText = DocumentViewModel.XmlDraftConflictMessage;
            return;
        }

        // ToArray copies the incoming definitions before the existing collections are cleared.
        var replacement = variables.Select(variable => new HmiVariableDefinition
        {
            Id = variable.Id,
            Name = variable.Name,
            Description = variable.Description,
            DataType = variable.DataType,
            InitialValue = variable.InitialValue,
            Persistent = variable.Persistent,
            Scope = variable.Scope,
            ScreenId = variable.ScreenId
        }).ToArray();

        // Clearing must follow the materialized copy; if variables were a lazy view over these
        // same collections, it would otherwise read already emptied lists.
        _workspace.Project.HmiVariables.Clear();
        // Every document in Documents is cleared, closed ones included, because they stay in the
        // collection.
        foreach (var document in Documents)
        {
            document.Screen.HmiVariables.Clear();
        }

        foreach (var variable in replacement)
        {
            // A screen-scoped variable goes to the first document with a matching ScreenId; with
            // duplicate ScreenIds the later documents receive nothing.
            if (variable.Scope == HmiVariableScope.Screen
                && Documents.FirstOrDefault(document => document.ScreenId == variable.ScreenId) is { } screen)
            {
                screen.Screen.HmiVariables.Add(variable);
                continue;
            }

            // A screen variable with no matching document is demoted instead of dropped. For
            // example, Scope Screen with ScreenId "s2" and no "s2" document becomes a project
            // variable with ScreenId null.
            variable.Scope = HmiVariableScope.Project;
            variable.ScreenId = null;
            _workspace.Project.HmiVariables.Add(variable);
        }
        OnPropertyChanged(nameof(HmiVariables));
        // The replacement counts as a structural change, and HmiVariables is re-notified because
        // it is computed rather than stored.
        MarkProjectStructureChanged();
    }
    public ObservableCollection<ProjectTreeItemViewModel> ProjectTree { get; } = new();
    public ObservableCollection<DocumentViewModel> Documents { get; } = new();
    public ObservableCollection<ProblemViewModel> Problems { get; } = new();
    public ObservableCollection<RecentProjectViewModel> RecentProjects { get; } = new();
    public ObservableCollection<PaletteItemViewModel> Components { get; } = new();
    public ObservableCollection<StudioSearchResultViewModel> SearchResults { get; } = new();
    public ObservableCollection<StudioNotificationViewModel> Notifications { get; } = new();
    public ICollectionView OpenDocumentsView { get; }
    public ICommand NewProjectCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand CloseProjectCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand BuildCommand { get; }
    public ICommand RunCommand { get; }
    public ICommand GoOnlineCommand { get; }
    public ICommand ExitOnlineCommand { get; }
    public ICommand ApplyRuntimeConfigurationCommand { get; }
    public ICommand StopPreviewCommand { get; }
    public ICommand RestartRuntimeCommand { get; }
    public ICommand InsertPaletteItemCommand { get; }
    public ICommand BuildReleaseCommand { get; }
    public ICommand InstallReleaseCommand { get; }
    public ICommand BackupRuntimeCommand { get; }
    public ICommand RollbackRuntimeCommand { get; }
    public ICommand RestoreRuntimeCommand { get; }
    public ICommand RefreshDeploymentStatusCommand { get; }
    public ICommand OpenReleaseFolderCommand { get; }
    public ICommand OpenDeploymentLogCommand { get; }
    public ICommand OpenRuntimeBrowserCommand { get; }
    public ICommand OpenRuntimeDiagnosticsCommand { get; }
    public ICommand CloseDocumentCommand { get; }
    public ICommand CloseOtherDocumentsCommand { get; }
    public ICommand ToggleDocumentPinCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }

    /// <summary>
    /// WindowTitle is re-notified only when the name actually changes.
    /// </summary>
    public string ProjectName
    {
        get => _projectName;
        private set
        {
            if (SetProperty(ref _projectName, value))
            {
                OnPropertyChanged(nameof(WindowTitle));
            }
        }
    }

    public string ProjectId => _workspace.Project.Id;
    public MetaProject Project => _workspace.Project;

    /// <summary>
    /// A new palette list is created on each read, so two reads never return the same instance.
    /// </summary>
    public IReadOnlyList<PaletteItemViewModel> PaletteKinds => CreateComponentPaletteItems();
    public IReadOnlyDictionary<string, RuntimeTagState> OnlineTagStates => _onlineSession.States;
    public string ProjectFilePath => _workspace.ProjectFilePath;
    public string ProjectDirectory => _workspace.ProjectDirectory;
    public string ProjectLocation
    {
        get => _projectLocation;
        private set => SetProperty(ref _projectLocation, value);
    }
    /// <summary>
    /// Opening or closing affects the title, the unsaved-changes flag and whether Close Project is
    /// enabled, so all three are refreshed on a real change only.
    /// </summary>
    public bool IsProjectOpen
    {
        get => _isProjectOpen;
        private set
        {
            if (!SetProperty(ref _isProjectOpen, value)) return;
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(HasUnsavedChanges));
            _closeProjectCommand.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// Advanced by both adopt and retire, so every context change yields a new number even when no
    /// token is issued.
    /// </summary>
    public long ProjectContextGeneration { get; private set; }

    public string? ProjectContextToken { get; private set; }

    /// <summary>
    /// With generation 2 before the call, it becomes 3 and the token is the run id followed by
    /// "-3". Enables project history and re-queries undo and redo.
    /// </summary>
    private void AdoptProjectContext()
    {
        ProjectContextGeneration++;
        ProjectContextToken = $"{ProjectContextRun}-{ProjectContextGeneration}";
        _projectHistoryActive = true;
        OnPropertyChanged(nameof(ProjectContextToken));
        RaiseHistoryCanExecuteChanged();
    }

    /// <summary>
    /// Clears the token and disables history. The generation still advances, so a token issued
    /// before retirement never matches a later one.
    /// </summary>
    private void RetireProjectContext()
    {
        ProjectContextGeneration++;
        ProjectContextToken = null;
        _projectHistoryActive = false;
        OnPropertyChanged(nameof(ProjectContextToken));
        RaiseHistoryCanExecuteChanged();
    }

    public AgentWorkspacePreparation? AiWorkspace { get; private set; }

    /// <summary>
    /// Null when no agent workspace has been prepared.
    /// </summary>
    public string? AiWorkspaceRoot => AiWorkspace?.WorkspaceRoot;
}
