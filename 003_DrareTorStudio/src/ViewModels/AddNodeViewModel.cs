/*
 * Drives a dialog that adds or edits a remote runtime node over SSH and installs the runtime
 * engine on it. The node's fields are checked and copied into a RuntimeTargetDefinition, and a
 * connection test inspects the host key. When the key differs from the stored fingerprint, the
 * user is asked to trust it before the machine is probed. Installing then registers the target
 * once, runs the bootstrap service's preparation with progress reporting, and turns the result
 * into phase, detection and diagnostic lists. Stage, busy and failure state feed the Can*
 * properties, which RaiseActions refreshes whenever that state moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrareTor.ProjectModel;
using DrareTor.Studio.Controls;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

public sealed class AddNodeViewModel : ObservableObject
{
    private readonly INodeBootstrapService _bootstrap;
    /// <summary>
    /// Registers a finished target with the caller; a non-empty return is an error message that
    /// stops installation.
    /// </summary>
    private readonly Func<RuntimeTargetDefinition, string?> _addTarget;
    private readonly NodeObservationStore? _observations;
    /// <summary>
    /// Set when an existing node is being edited; its fields prefill the form and TryBuildTarget
    /// updates it in place instead of creating a new target.
    /// </summary>
    private readonly RuntimeTargetDefinition? _existing;
    private readonly EngineBundleLocator _bundles;
    private int _operatingSystemIndex;
    private int _architectureIndex;
    private bool _isBusy;
    private string _status = string.Empty;
    /// <summary>
    /// Holds the offered key only while it differs from the target's stored fingerprint and the
    /// user has not yet trusted or refused it.
    /// </summary>
    private string? _pendingHostKeyFingerprint;
    private string? _pendingHostKeyAlgorithm;
    private bool _isPrepared;
    private string? _failedPhase;
    private AddNodeStage _stage;
    private bool _showAdvanced;
    private string? _failureDetail;
    private string? _technicalDetail;
    private EngineBundle? _bundle;
    /// <summary>
    /// Distinguishes "not looked for yet" from "looked for and not found", which HasNoBundle relies
    /// on.
    /// </summary>
    private bool _bundleChecked;
    private string? _bundleOverride;
    /// <summary>
    /// Guards against calling _addTarget twice when installation is retried after a failure.
    /// </summary>
    private bool _targetRegistered;
    private string? _failureTitle;
    /// <summary>
    /// These _failed* fields keep the last failed preparation result so DiagnosticReport can print
    /// it.
    /// </summary>
    private RuntimeBootstrapAction? _failedAction;
    private int? _failedExitCode;
    private string? _failedStandardOutput;
    private string? _failedStandardError;
    private string? _failedRawStandardError;
    private bool _technicalExpanded;
    /// <summary>
    /// Stays null until a probe has run, either in the connection test or in a failed or successful
    /// installation.
    /// </summary>
    private RemoteNodeProbe? _detected;
    private string _displayName = string.Empty;
    private string _host = string.Empty;
    private string _sshPort = "22";
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _installDirectory = string.Empty;
    private string _serviceName = "DrareTorRuntimeAgent";
    private bool _autoStart = true;
    private IReadOnlyList<NodePhaseItem> _phases = Array.Empty<NodePhaseItem>();
    private IReadOnlyList<NodeDetectionLine> _detection = Array.Empty<NodeDetectionLine>();

    public IReadOnlyList<string> OperatingSystems { get; } = new[] { "Auto", "Windows", "Linux" };
    public IReadOnlyList<string> Architectures { get; } = new[] { "Auto", "x64" };
    public IReadOnlyList<string> ProbeLines { get; private set; } = Array.Empty<string>();

    public AddNodeViewModel(INodeBootstrapService bootstrap, Func<RuntimeTargetDefinition, string?> addTarget,
        NodeObservationStore? observations = null, RuntimeTargetDefinition? existing = null,
        EngineBundleLocator? bundles = null)
    {
        _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        _addTarget = addTarget ?? throw new ArgumentNullException(nameof(addTarget));
        _observations = observations;
        _existing = existing;
        _bundles = bundles ?? new EngineBundleLocator();
        // An existing node whose host key was already trusted opens at the Connection stage rather
        // than at Node.
        if (existing is not null)
        {
            _displayName = existing.Name;
            _host = existing.Host;
            _sshPort = existing.SshPort.ToString();
            _username = existing.SshUser;
            _installDirectory = existing.InstallDirectory;
            _serviceName = existing.ServiceName;
            // Maps the enum onto the positions of OperatingSystems, where 0 is "Auto";
            // ArchitectureIndex below uses Architectures the same way.
            _operatingSystemIndex = existing.OperatingSystem switch
            {
                RuntimeTargetOperatingSystem.Windows => 1,
                RuntimeTargetOperatingSystem.Linux => 2,
                _ => 0
            };
            _architectureIndex = existing.Architecture == RuntimeTargetArchitecture.X64 ? 1 : 0;
            _autoStart = existing.AutoStart;
            Target = existing;

            if (!string.IsNullOrEmpty(existing.SshHostKeyFingerprint))
                _stage = AddNodeStage.Connection;
        }

        // Runs last so that, for an existing node, the bundle lookup can use Target's runtime
        // identifier.
        RefreshBundle();
    }

    public RuntimeTargetDefinition? Target { get; private set; }

    // ── Texts ─────────────────────────────────────────────────────────────────
    public string Title => L(_existing is null ? "AddNodeTitle" : "AddNodeTitleExisting");
    public string Subtitle => L("AddNodeSubtitle");
    public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
    public string Host { get => _host; set => SetProperty(ref _host, value); }
    public string SshPort { get => _sshPort; set => SetProperty(ref _sshPort, value); }
    public string Username { get => _username; set => SetProperty(ref _username, value); }
    public string Password { get => _password; set => SetProperty(ref _password, value); }
    public string InstallDirectory { get => _installDirectory; set => SetProperty(ref _installDirectory, value); }
    public string ServiceName { get => _serviceName; set => SetProperty(ref _serviceName, value); }

    public int OperatingSystemIndex
    {
        get => _operatingSystemIndex;
        set => SetProperty(ref _operatingSystemIndex, value);
    }

    public int ArchitectureIndex
    {
        get => _architectureIndex;
        set => SetProperty(ref _architectureIndex, value);
    }

    public bool AutoStart { get => _autoStart; set => SetProperty(ref _autoStart, value); }

    public bool ShowAdvanced
    {
        get => _showAdvanced;
        // AdvancedToggleText depends on this flag, so it is raised only when the value actually
        // changed.
        set { if (SetProperty(ref _showAdvanced, value)) OnPropertyChanged(nameof(AdvancedToggleText)); }
    }
    public string AdvancedToggleText => ShowAdvanced ? L("AddNodeAdvancedHide") : L("AddNodeAdvancedShow");
    public void ToggleAdvanced() => ShowAdvanced = !ShowAdvanced;

    // ── Stage ─────────────────────────────────────────────────────────────────
    public AddNodeStage Stage
    {
        get => _stage;
        private set
        {
            // Stage-dependent texts, the stage strip and the action states are refreshed only on a
            // real change.
            if (!SetProperty(ref _stage, value)) return;
            OnPropertyChanged(nameof(StageText));
            OnPropertyChanged(nameof(Stages));
            RaiseActions();
        }
    }

    public string StageText => Stage switch
    {
        AddNodeStage.Node => L("AddNodeStageNode"),
        AddNodeStage.Connection => L("AddNodeStageConnection"),
        AddNodeStage.Verification => L("AddNodeStageVerification"),
        AddNodeStage.Installation => L("AddNodeStageInstallation"),
        _ => L("AddNodeStageDone")
    };

    /// <summary>
    /// Builds the stage strip on each read: the stage equal to Stage is current and every earlier
    /// one is done. For example, Verification sits at index 2, so Node and Connection are done and
    /// the last two are pending.
    /// </summary>
    public IReadOnlyList<NodeStageItem> Stages
    {
        get
        {
            var order = new[]
            {
                AddNodeStage.Node, AddNodeStage.Connection, AddNodeStage.Verification,
                AddNodeStage.Installation, AddNodeStage.Done
            };
            var labels = new[]
            {
                "AddNodeStageNode", "AddNodeStageConnection", "AddNodeStageVerification",
                "AddNodeStageInstallation", "AddNodeStageDone"
            };
            var current = Array.IndexOf(order, Stage);
            return order.Select((_, index) => new NodeStageItem(L(labels[index]), index == current, index < current)).ToArray();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsIdle));
            RaiseActions();
        }
    }

    public bool IsIdle => !IsBusy;

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string? FailureDetail
    {
        get => _failureDetail;
        private set
        {
            if (SetProperty(ref _failureDetail, value)) OnPropertyChanged(nameof(HasFailure));
        }
    }

    public bool HasFailure => !string.IsNullOrEmpty(FailureDetail);

    public string? FailureTitle
    {
        get => _failureTitle;
        private set
        {
            if (SetProperty(ref _failureTitle, value)) OnPropertyChanged(nameof(HasFailureTitle));
        }
    }

    public bool HasFailureTitle => !string.IsNullOrEmpty(FailureTitle);

    /// <summary>
    /// Builds a plain-text report on each read, with "—" or "not detected" for values that were
    /// never set.
    /// </summary>
    public string DiagnosticReport
    {
        get
        {
            var lines = new List<string>
            {
                "DrareTor Runtime node preparation",
                $"Timestamp (UTC): {DateTimeOffset.UtcNow:O}",
                $"Node: {DisplayName} ({Host}:{SshPort})",
                $"SSH user: {Username}",
                "Platform: " + (_detected?.Platform.Summary ?? "not detected"),
                $"Stage: {Stage}",
                "Phase: " + (FailedPhase ?? "—"),
                $"Step: {_failedAction?.ToString() ?? "—"}",
                $"Exit code: {_failedExitCode?.ToString() ?? "—"}",
                "Message: " + (FailureDetail ?? "—")
            };
            if (!string.IsNullOrEmpty(_failedStandardOutput)) lines.Add("stdout: " + _failedStandardOutput.Trim());
            if (!string.IsNullOrEmpty(_failedStandardError)) lines.Add("stderr (readable): " + _failedStandardError.Trim());
            // The raw stderr is printed only when it differs from the readable one, so an
            // identical copy is not shown twice.
            if (!string.IsNullOrEmpty(_failedRawStandardError) && _failedRawStandardError != _failedStandardError)
                lines.Add("stderr (raw, as it arrived): " + _failedRawStandardError.Trim());
            if (!string.IsNullOrEmpty(TechnicalDetail)) lines.Add("Technical: " + TechnicalDetail.Trim());
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Retrying needs an idle, unprepared node with a shown failure and a host key that was already
    /// trusted.
    /// </summary>
    public bool CanRetry => !IsBusy && !IsPrepared && HasFailure && !string.IsNullOrEmpty(Target?.SshHostKeyFingerprint);

    public bool TechnicalExpanded
    {
        get => _technicalExpanded;
        set => SetProperty(ref _technicalExpanded, value);
    }

    public string? TechnicalDetail
    {
        get => _technicalDetail;
        private set
        {
            if (SetProperty(ref _technicalDetail, value)) OnPropertyChanged(nameof(HasTechnicalDetail));
        }
    }

    public bool HasTechnicalDetail => !string.IsNullOrEmpty(TechnicalDetail);

    public IReadOnlyList<NodeDetectionLine> Detection
    {
        get => _detection;
        private set
        {
            if (!SetProperty(ref _detection, value)) return;
            OnPropertyChanged(nameof(HasDetection));
            OnPropertyChanged(nameof(HasNoDetection));
        }
    }

    public bool HasDetection => Detection.Count > 0;
    public bool HasNoDetection => Detection.Count == 0;

    public IReadOnlyList<NodePhaseItem> Phases
    {
        get => _phases;
        private set
        {
            if (!SetProperty(ref _phases, value)) return;
            OnPropertyChanged(nameof(HasPhases));
            OnPropertyChanged(nameof(HasNoPhases));
        }
    }

    public bool HasPhases => Phases.Count > 0;
    public bool HasNoPhases => Phases.Count == 0;

    // ── Engine bundle ─────────────────────────────────────────────────────────
    public EngineBundle? Bundle
    {
        get => _bundle;
        private set
        {
            if (!SetProperty(ref _bundle, value)) return;
            OnPropertyChanged(nameof(BundleText));
            OnPropertyChanged(nameof(HasBundle));
            OnPropertyChanged(nameof(HasNoBundle));
            RaiseActions();
        }
    }

    public bool HasBundle => Bundle is not null;

    /// <summary>True once the bundle has been searched for and none was found, so the missing
    /// card is shown rather than a blank space while nothing has been looked for yet.</summary>
    public bool HasNoBundle => _bundleChecked && Bundle is null;

    /// <summary>
    /// The size is formatted by Size, so the line ends in KB or MB.
    /// </summary>
    public string BundleText => Bundle is null
        ? L("AddNodeBundleMissing")
        : $"{Bundle.RuntimeIdentifier} · {Bundle.ReleaseId} · {Size(Bundle.SizeBytes)}";

    public string BundleBuildCommand => "deploy\\build_runtime_engine_release.ps1 -RuntimeIdentifier win-x64";

    /// <summary>Re-finds the bundle for the current target, preferring a manual choice.</summary>
    public void RefreshBundle()
    {
        // A manually chosen file wins over discovery. Its release id is the file name without
        // extension, and its runtime identifier comes from the target, defaulting to "win-x64".
        if (HasBundleOverride)
        {
            var file = new FileInfo(BundleOverride!);
            var rid = Target is null ? "win-x64" : RemotePlatformProbe.RuntimeIdentifierFor(Target) ?? "win-x64";
            // A chosen path that no longer exists yields no bundle, which shows the missing card.
            Bundle = file.Exists ? new EngineBundle(file.FullName, Path.GetFileNameWithoutExtension(file.Name), rid, file.Length) : null;
            _bundleChecked = true;
            // _bundleChecked is a plain field, so the properties that read it have to be raised by
            // hand.
            OnPropertyChanged(nameof(HasNoBundle));
            OnPropertyChanged(nameof(BundleText));
            return;
        }

        var detectedIdentifier = Target is null ? null : RemotePlatformProbe.RuntimeIdentifierFor(Target);
        // Without a target, or when no identifier can be derived, the locator is asked for
        // "win-x64".
        var runtimeIdentifier = string.IsNullOrEmpty(detectedIdentifier) ? "win-x64" : detectedIdentifier;
        var selection = _bundles.Select(runtimeIdentifier);
        Bundle = selection.Found ? selection.Bundle : null;
        _bundleChecked = true;
        OnPropertyChanged(nameof(HasNoBundle));
    }

    public string? BundleOverride => _bundleOverride;
    public bool HasBundleOverride => !string.IsNullOrEmpty(_bundleOverride);

    /// <summary>Uses the given file instead of the discovered bundle, or reverts to it.</summary>
    public void ChooseBundle(string? path)
    {
        // Blank input clears the override; other input is trimmed before use.
        _bundleOverride = string.IsNullOrWhiteSpace(path) ? null : path.Trim();
        OnPropertyChanged(nameof(BundleOverride));
        OnPropertyChanged(nameof(HasBundleOverride));
        RefreshBundle();
    }

    public void ClearBundleOverride() => ChooseBundle(null);

    /// <summary>Fingerprint of the machine's key while the user has not trusted it.</summary>
    public string? PendingHostKeyFingerprint
    {
        get => _pendingHostKeyFingerprint;
        private set
        {
            if (!SetProperty(ref _pendingHostKeyFingerprint, value)) return;
            OnPropertyChanged(nameof(HasPendingHostKey));
        }
    }

    public string? PendingHostKeyAlgorithm
    {
        get => _pendingHostKeyAlgorithm;
        private set => SetProperty(ref _pendingHostKeyAlgorithm, value);
    }

    public bool HasPendingHostKey => !string.IsNullOrEmpty(PendingHostKeyFingerprint);

    /// <summary>True once the engine has been deployed and its service started.</summary>
    public bool IsPrepared
    {
        get => _isPrepared;
        private set
        {
            if (!SetProperty(ref _isPrepared, value)) return;
            OnPropertyChanged(nameof(CanInstall));
        }
    }

    public string? FailedPhase
    {
        get => _failedPhase;
        private set => SetProperty(ref _failedPhase, value);
    }

    // ── Actions ───────────────────────────────────────────────────────────────
    public bool CanTest => !IsBusy;
    public bool CanInstall => !IsBusy && !IsPrepared && !string.IsNullOrEmpty(Target?.SshHostKeyFingerprint);
    /// <summary>
    /// A pending host key takes precedence, then the prepared state; otherwise the default primary
    /// text is shown.
    /// </summary>
    public string PrimaryActionText => L(HasPendingHostKey ? "AddNodeTrustNode" : IsPrepared ? "AddNodeClose" : "AddNodePrimary");

    /// <summary>What was found and decided, as it is shown on the success card.</summary>
    public IReadOnlyList<NodeDetectionLine> ReadyLines
    {
        get
        {
            // Stays empty until installation has succeeded and a probe result exists.
            if (!IsPrepared || _detected is null) return Array.Empty<NodeDetectionLine>();
            var lines = new List<NodeDetectionLine>();
            lines.Add(new NodeDetectionLine(
                _detected.Platform.DisplayName + (_detected.Platform.Version is { Length: > 0 } v ? " " + v : string.Empty)
                    + " · " + _detected.Platform.Architecture, StatusKind.Ok));
            lines.Add(new NodeDetectionLine(LocalizationService.Get("AddNodeReadyAgentFormat", Target?.ServiceName ?? string.Empty), StatusKind.Ok));
            lines.Add(new NodeDetectionLine(L("AddNodeReadyRuntime"), StatusKind.Ok));
            lines.Add(new NodeDetectionLine(Target?.Host ?? string.Empty, StatusKind.Idle));
            return lines;
        }
    }

    public async Task TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Validation errors are shown without touching busy state or stage.
        if (!TryBuildTarget(out var error))
        {
            Fail(error);
            return;
        }

        IsBusy = true;
        Fail(null);
        Stage = AddNodeStage.Connection;
        Status = L("AddNodeStatusConnecting");
        ProbeLines = Array.Empty<string>();
        // Probe lines from an earlier run are cleared before the new attempt starts.
        RaiseProbeChanged();

        try
        {
            // The password is handed to the bootstrap service here and is never written into the
            // target by TryBuildTarget.
            await _bootstrap.ApplyCredentialsAsync(Target!, Username.Trim(), Password, cancellationToken: cancellationToken);
            var key = await _bootstrap.InspectHostKeyAsync(Target!, cancellationToken);
            // Fingerprints are compared without regard to case. Any mismatch, including an
            // untrusted first key, stops here and asks for trust; the finally block still clears
            // IsBusy.
            if (!string.Equals(Target!.SshHostKeyFingerprint, key.Sha256Fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                PendingHostKeyFingerprint = key.Sha256Fingerprint;
                PendingHostKeyAlgorithm = $"{key.Algorithm} {key.KeyLength}";
                Status = L("AddNodeStatusHostKeyRequired");
                return;
            }

            await ProbeCoreAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail(ex.Message);
            // Any other failure sends the user back to the node form.
            Stage = AddNodeStage.Node;
        }
        finally
        {
            IsBusy = false;
            RaiseActions();
        }
    }

    public async Task TrustHostKeyAsync(CancellationToken cancellationToken = default)
    {
        if (Target is null || !HasPendingHostKey) return;
        // Trusting copies the offered fingerprint into the target, so later installs pass the
        // CanInstall and InstallRuntimeAsync key checks.
        Target.SshHostKeyFingerprint = PendingHostKeyFingerprint;
        PendingHostKeyFingerprint = null;
        PendingHostKeyAlgorithm = null;

        IsBusy = true;
        try
        {
            await ProbeCoreAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail(ex.Message);
            Stage = AddNodeStage.Node;
        }
        finally
        {
            IsBusy = false;
            RaiseActions();
        }
    }

    /// <summary>
    /// Refusing the key only drops the pending values and returns to the node form; the target's
    /// stored fingerprint is left unchanged.
    /// </summary>
    public void CancelHostKey()
    {
        PendingHostKeyFingerprint = null;
        PendingHostKeyAlgorithm = null;
        Status = L("AddNodeStatusHostKeyRefused");
        Stage = AddNodeStage.Node;
    }

    public async Task InstallRuntimeAsync(CancellationToken cancellationToken = default)
    {
        // The three preconditions run in this order: a tested target, valid fields, then a trusted
        // host key.
        if (Target is null)
        {
            Fail(L("AddNodeErrorTestFirst"));
            return;
        }

        if (!TryBuildTarget(out var error))
        {
            Fail(error);
            return;
        }

        if (string.IsNullOrEmpty(Target.SshHostKeyFingerprint))
        {
            Fail(L("AddNodeErrorTrustFirst"));
            return;
        }

        IsBusy = true;
        Fail(null);
        TechnicalDetail = null;
        // progressGate and installationReturned stop progress callbacks that arrive after
        // PrepareAsync has returned from overwriting the final status and phase list.
        var progressGate = new object();
        var installationReturned = false;
        Stage = AddNodeStage.Installation;
        Status = L("AddNodeStatusInstalling");
        // The phase list starts with Connecting as the current step and everything after it
        // pending.
        Phases = BuildPhases(RuntimeBootstrapPhase.Connecting, null, null);
        try
        {
            // The target is registered once, before the first preparation; a retry does not register it again.
            await _bootstrap.ApplyCredentialsAsync(Target, Username.Trim(), Password, cancellationToken: cancellationToken);
            if (!_targetRegistered)
            {
                var register = _addTarget(Target);
                // A registration error ends the attempt here; _targetRegistered stays false so a
                // retry tries to register again.
                if (!string.IsNullOrEmpty(register))
                {
                    Fail(register);
                    return;
                }

                _targetRegistered = true;
            }

            // Each report replaces Status and redraws the phases with its phase as current, unless
            // the install call has already returned.
            var progress = new Progress<NodePreparationProgress>(item =>
            {
                lock (progressGate)
                {
                    if (installationReturned)
                        return;

                    Status = item.Message;
                    if (!installationReturned)
                        Phases = BuildPhases(item.Phase, null, null);
                }
            });
            // A chosen bundle file is passed through; when it is null, the bootstrap service does
            // its own bundle selection.
            var result = await _bootstrap.PrepareAsync(Target, progress, cancellationToken, BundleOverride);
            // Set under the lock so that no callback can be halfway through an update while the
            // final state is written.
            lock (progressGate)
            {
                installationReturned = true;
            }

            if (!result.Success)
            {
                FailedPhase = L(PhaseKey(result.FailedPhase));
                FailureTitle = L(FailureTitleKey(result.Outcome));
                // The message is passed through PowerShellErrorStream.Decode for display; the
                // phase list below receives the message unchanged.
                FailureDetail = PowerShellErrorStream.Decode(result.Message);
                _failedAction = result.FailedAction;
                _failedExitCode = result.ExitStatus;
                _failedStandardOutput = result.StandardOutput;
                _failedStandardError = result.StandardError;
                _failedRawStandardError = result.RawStandardError;
                Phases = BuildPhases(null, result.FailedPhase, result.Message);
                TechnicalDetail = result.TechnicalDetail;
                if (result.Probe is not null)
                {
                    ProbeLines = result.Probe.SummaryLines;
                    RaiseProbeChanged();
                    Detection = Describe(result.Probe);
                    // The observation store, when present, records a failed preparation with its
                    // probe and message but no release id.
                    _observations?.RecordPreparation(Target.Id, result.Probe, null, result.Message);
                }
                Status = FailureTitle + ": " + FailedPhase;
                // A failed install returns to Verification, where CanRetry can offer another
                // attempt.
                Stage = AddNodeStage.Verification;
                RaiseActions();
                return;
            }

            IsPrepared = true;
            _detected = result.Probe;
            ProbeLines = result.Probe.SummaryLines;
            RaiseProbeChanged();
            Detection = Describe(result.Probe);
            // On success the observation store records the deployed bundle's release id and no
            // error.
            _observations?.RecordPreparation(Target.Id, result.Probe, result.Bundle?.ReleaseId, null);
            Phases = BuildPhases(null, null, null, completed: true);
            Status = L("AddNodeStatusReady");
            Stage = AddNodeStage.Done;
            OnPropertyChanged(nameof(ReadyLines));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail(ex.Message);
            // Unexpected exceptions keep their full text, including the stack trace, in
            // TechnicalDetail for the diagnostic report.
            TechnicalDetail = ex.ToString();
        }
        finally
        {
            // Also set on exception and early-return paths, so late progress callbacks are ignored
            // in every case.
            lock (progressGate)
            {
                installationReturned = true;
            }

            IsBusy = false;
            RaiseActions();
        }
    }

    /// <summary>
    /// Same operation as InstallRuntimeAsync under a second name.
    /// </summary>
    public Task PrepareAsync(CancellationToken cancellationToken = default) => InstallRuntimeAsync(cancellationToken);

    /// <summary>
    /// Expects Target to be set and its host key trusted, as both callers ensure. The probe result
    /// fills the detection lists and clears any earlier failure.
    /// </summary>
    private async Task ProbeCoreAsync(CancellationToken cancellationToken)
    {
        Status = NodePreparationProgress.Describe(RuntimeBootstrapPhase.DetectingPlatform);
        var probe = await _bootstrap.ProbeAsync(Target!, cancellationToken);
        ProbeLines = probe.SummaryLines;
        RaiseProbeChanged();
        Detection = Describe(probe);
        _detected = probe;
        Fail(null);
        // The bundle is looked up again now that the node has been probed.
        RefreshBundle();
        Status = probe.IsReady ? L("AddNodeStatusReadyToInstall") : L("AddNodeStatusNotReady");
        Stage = probe.IsReady ? AddNodeStage.Verification : AddNodeStage.Verification;
        // CanInstall is raised explicitly because the Stage setter raises it only when the stage
        // value actually changes.
        OnPropertyChanged(nameof(CanInstall));
    }

    /// <summary>Probe result for the node, when one has been run.</summary>
    public RemoteNodeProbe? Detected => _detected;

    /// <summary>
    /// Turns a probe into status lines. An unsupported platform marks both the platform line and
    /// the runtime identifier line as errors and adds a line of its own. Missing prerequisites give
    /// a warning, and an existing installation is flagged as a warning.
    /// </summary>
    private static IReadOnlyList<NodeDetectionLine> Describe(RemoteNodeProbe probe)
    {
        var lines = new List<NodeDetectionLine>();
        lines.Add(new NodeDetectionLine(
            probe.Platform.DisplayName + (probe.Platform.Version is { Length: > 0 } version ? " " + version : string.Empty)
                + " · " + probe.Platform.Architecture,
            probe.Platform.IsSupported ? StatusKind.Ok : StatusKind.Error));
        lines.Add(new NodeDetectionLine(
            "RID: " + probe.Platform.RuntimeIdentifier,
            probe.Platform.IsSupported ? StatusKind.Ok : StatusKind.Error));
        if (!probe.Platform.IsSupported)
            lines.Add(new NodeDetectionLine(L("AddNodeDetectedUnsupported"), StatusKind.Error));
        lines.Add(new NodeDetectionLine(
            probe.MissingPrerequisites.Count == 0 ? L("AddNodeDetectedSsh") : L("AddNodeDetectedPrerequisites"),
            probe.MissingPrerequisites.Count == 0 ? StatusKind.Ok : StatusKind.Warning));
        lines.Add(new NodeDetectionLine(
            probe.IsElevated ? L("AddNodeDetectedElevated") : L("AddNodeDetectedNotElevated"),
            probe.IsElevated ? StatusKind.Ok : StatusKind.Error));
        lines.Add(new NodeDetectionLine("DrareTor: " + probe.AgentStateText,
            probe.IsDrareTorInstalled ? StatusKind.Warning : StatusKind.Idle));
        return lines;
    }

    /// <summary>
    /// Marks each bootstrap phase as done, current, failed or pending for display. For example,
    /// active Uploading (index 4) gives indices 0–3 done, 4 current and 5–10 pending. Failed
    /// Installing (index 7) gives 0–6 done, 7 failed with the detail text and 8–10 pending.
    /// completed marks all eleven done.
    /// </summary>
    private IReadOnlyList<NodePhaseItem> BuildPhases(RuntimeBootstrapPhase? active, RuntimeBootstrapPhase? failed, string? detail, bool completed = false)
    {
        var order = new[]
        {
            RuntimeBootstrapPhase.Connecting, RuntimeBootstrapPhase.DetectingPlatform,
            RuntimeBootstrapPhase.CheckingPrerequisites, RuntimeBootstrapPhase.SelectingBundle,
            RuntimeBootstrapPhase.Uploading, RuntimeBootstrapPhase.Verifying,
            RuntimeBootstrapPhase.PreparingStagingDirectory, RuntimeBootstrapPhase.Installing,
            RuntimeBootstrapPhase.RegisteringService, RuntimeBootstrapPhase.Starting,
            RuntimeBootstrapPhase.VerifyingAgent
        };
        // No active phase puts activeIndex past the end (11), so every phase before it counts as
        // done.
        var activeIndex = active is null ? order.Length : Array.IndexOf(order, active.Value);
        var failedIndex = failed is null ? -1 : Array.IndexOf(order, failed.Value);
        // A failed phase, when found in the list, decides where done stops; otherwise the active
        // phase does.
        var current = failedIndex >= 0 ? failedIndex : activeIndex;
        var items = new List<NodePhaseItem>(order.Length);
        for (var i = 0; i < order.Length; i++)
        {
            // Precedence: completed, then failed, then current (only when nothing failed), then
            // done before the current index, else pending.
            var state = completed ? NodePhaseState.Done : i == failedIndex ? NodePhaseState.Failed
                : failedIndex < 0 && i == activeIndex ? NodePhaseState.Current
                : i < current && current > 0 ? NodePhaseState.Done : NodePhaseState.Pending;
            items.Add(new NodePhaseItem(L(PhaseKey(order[i])), state, i == failedIndex ? detail : null));
        }

        return items;
    }

    /// <summary>
    /// Maps phases to localization keys; any phase not listed gets the "completed" key.
    /// </summary>
    private static string PhaseKey(RuntimeBootstrapPhase phase) => phase switch
    {
        RuntimeBootstrapPhase.Connecting => "NodePhaseConnecting",
        RuntimeBootstrapPhase.DetectingPlatform => "NodePhaseDetecting",
        RuntimeBootstrapPhase.CheckingPrerequisites => "NodePhasePrerequisites",
        RuntimeBootstrapPhase.SelectingBundle => "NodePhaseBundle",
        RuntimeBootstrapPhase.Uploading => "NodePhaseUploading",
        RuntimeBootstrapPhase.Verifying => "NodePhaseVerifying",
        RuntimeBootstrapPhase.PreparingStagingDirectory => "NodePhasePreparingStagingDirectory",
        RuntimeBootstrapPhase.Installing => "NodePhaseInstalling",
        RuntimeBootstrapPhase.RegisteringService => "NodePhaseRegistering",
        RuntimeBootstrapPhase.Starting => "NodePhaseStarting",
        RuntimeBootstrapPhase.VerifyingAgent => "NodePhaseVerifyingAgent",
        _ => "NodePhaseCompleted"
    };

    /// <summary>
    /// Checks host, user and port in that order and reports only the first problem. The port must
    /// parse as an integer from 1 to 65535, so "0", "65536" or "abc" fail.
    /// </summary>
    private bool TryBuildTarget(out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(Host))
        {
            error = L("AddNodeErrorHostRequired");
            return false;
        }

        if (string.IsNullOrWhiteSpace(Username))
        {
            error = L("AddNodeErrorUserRequired");
            return false;
        }

        if (!int.TryParse(SshPort, out var port) || port is < 1 or > 65535)
        {
            error = L("AddNodeErrorPort");
            return false;
        }

        var existing = _existing;
        // An empty display name falls back to the trimmed host.
        var name = string.IsNullOrWhiteSpace(DisplayName) ? Host.Trim() : DisplayName.Trim();
        // Reuses the edited target, then one built by an earlier call, and creates a new one only
        // when neither exists, so repeated tests keep the same id and stored fingerprint.
        var target = existing ?? Target ?? new RuntimeTargetDefinition(SuggestId(), name);
        target.Name = name;
        target.Host = Host.Trim();
        target.SshPort = port;
        target.SshUser = Username.Trim();
        target.AutoStart = AutoStart;
        target.Mode = RuntimeTargetMode.ManagedSsh;
        target.OperatingSystem = OperatingSystemIndex switch
        {
            1 => RuntimeTargetOperatingSystem.Windows,
            2 => RuntimeTargetOperatingSystem.Linux,
            _ => RuntimeTargetOperatingSystem.Auto
        };
        target.Architecture = ArchitectureIndex == 1 ? RuntimeTargetArchitecture.X64 : RuntimeTargetArchitecture.Auto;
        // Blank install directory or service name fields leave the target's current values in
        // place.
        if (!string.IsNullOrWhiteSpace(InstallDirectory)) target.InstallDirectory = InstallDirectory.Trim();
        if (!string.IsNullOrWhiteSpace(ServiceName)) target.ServiceName = ServiceName.Trim();
        // Only a new target with an explicitly chosen system and no directory gets a default path;
        // with "Auto" it stays empty.
        if (existing is null && target.InstallDirectory.Length == 0 && target.OperatingSystem != RuntimeTargetOperatingSystem.Auto)
            target.InstallDirectory = target.OperatingSystem == RuntimeTargetOperatingSystem.Linux
                ? "/opt/draretor-runtime-agent" : @"C:\Program Files\DrareTor Runtime Agent";
        Target = target;
        return true;
    }

    /// <summary>
    /// Passing null clears the failure detail but leaves Status as it is, so callers set their own
    /// status afterwards.
    /// </summary>
    private void Fail(string? message)
    {
        FailureDetail = message;
        if (!string.IsNullOrEmpty(message)) Status = message;
    }

    /// <summary>
    /// Raises every property computed from stage, busy, failure and bundle state, since those are
    /// calculated rather than stored.
    /// </summary>
    private void RaiseActions()
    {
        OnPropertyChanged(nameof(CanTest));
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(FailureTitle));
        OnPropertyChanged(nameof(HasFailureTitle));
        OnPropertyChanged(nameof(DiagnosticReport));
    }

    /// <summary>
    /// Maps preparation outcomes to failure title keys; any other outcome uses the generic step
    /// failure title.
    /// </summary>
    private static string FailureTitleKey(RuntimeBootstrapOutcome outcome) => outcome switch
    {
        RuntimeBootstrapOutcome.LegacyRuntimePresent => "AddNodeFailureLegacy",
        RuntimeBootstrapOutcome.CheckFailed => "AddNodeFailureCheck",
        RuntimeBootstrapOutcome.TransportFailure => "AddNodeFailureTransport",
        RuntimeBootstrapOutcome.StagingAccessDenied => "AddNodeFailureStagingAccess",
        RuntimeBootstrapOutcome.StagingCleanupFailed => "AddNodeFailureStagingCleanup",
        RuntimeBootstrapOutcome.StagingPrepareFailed => "AddNodeFailureStagingPrepare",
        _ => "AddNodeFailureStep"
    };

    private string SuggestId()
    {
        var source = new string(Host.Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray()).Trim('_');
        // A host made only of separators, such as "---", falls back to "node".
        if (string.IsNullOrEmpty(source)) source = "node";
        return $"node_{source}_{Guid.NewGuid():N}"[..(10 + source.Length)];
    }

    /// <summary>
    /// Values from 1_048_576 bytes up are shown in MB with one decimal (5_242_880 gives "5.0 MB"),
    /// and smaller values in whole KB (2048 gives "2 KB"), using the current culture's number
    /// format.
    /// </summary>
    private static string Size(long bytes) => bytes >= 1_048_576 ? $"{bytes / 1_048_576.0:N1} MB" : $"{bytes / 1024.0:N0} KB";

    private void RaiseProbeChanged() => OnPropertyChanged(nameof(ProbeLines));
    private static string L(string key) => LocalizationService.Get(key);
}
