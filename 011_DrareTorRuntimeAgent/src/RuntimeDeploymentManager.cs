/*
 * Coordinates staging, activation, rollback and plain start/stop/restart of a local Runtime,
 * admitting one management operation at a time through a single non-waiting gate. Staging copies
 * an upload to a temporary file, hashes and validates it, then moves it into a new release
 * directory and persists a release descriptor. Activation and rollback follow one pattern: prepare
 * a snapshot plan, stop the engine, capture an operational-data snapshot, start the candidate and
 * wait on a 20-second health gate, and write the persistent state only after the gate passes. A
 * failure before that write restores the captured snapshot and may restart the earlier release.
 * Pruning of old snapshots and releases runs only after success and can only produce warnings,
 * which surface through LastError.
 */
namespace DrareTor.Runtime.Agent;

using DrareTor.ProjectPackaging;
using System.Security.Cryptography;

/// <summary>Stages and activates project-only releases with operational-data snapshot rollback.</summary>
public sealed class RuntimeDeploymentManager
{
    private readonly RuntimeAgentStateStore _store;
    private readonly IRuntimeEngineController _engine;
    private readonly ILogger<RuntimeDeploymentManager> _logger;
    /// <summary>
    /// Capacity one. TryEnterAsync waits on it with a zero timeout, so a second caller is refused
    /// at once rather than queued behind the running operation.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// These are volatile so status readers on other threads see the latest string without taking
    /// the gate.
    /// </summary>
    private volatile string? _lastOperation;
    private volatile string? _lastError;
    /// <summary>
    /// Holds 1 while the gate is owned and 0 otherwise. It is written with Interlocked and read
    /// with Volatile.Read by OperationInProgress.
    /// </summary>
    private int _operationInProgress;

    /// <summary>Creates a deployment coordinator for one local Agent state store and engine controller.</summary>
    public RuntimeDeploymentManager(RuntimeAgentStateStore store, IRuntimeEngineController engine, ILogger<RuntimeDeploymentManager> logger)
    {
        _store = store;
        _engine = engine;
        _logger = logger;
    }

    /// <summary>Indicates whether a mutating project/lifecycle operation currently owns the deployment gate.</summary>
    public bool OperationInProgress => Volatile.Read(ref _operationInProgress) != 0;
    /// <summary>Last requested management operation; null before the first request.</summary>
    public string? LastOperation => _lastOperation;
    /// <summary>Last operator/project/platform error; null after the latest successful management action.</summary>
    public string? LastError => _lastError;

    /// <summary>Streams and verifies a project package into a new staged release.</summary>
    public async Task<RuntimeStageResult> StageAsync(Stream package, string? expectedSha256, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        // A busy gate produces a failure result instead of an exception, and LastError is left
        // unchanged.
        if (!await TryEnterAsync("Stage project", cancellationToken))
        {
            return new RuntimeStageResult(false, null, "Another Runtime management operation is already in progress.");
        }

        // The "N" GUID format gives 32 hex digits with no dashes. Together with FileMode.CreateNew
        // below, this means an existing file is never overwritten.
        var temporaryPath = Path.Combine(_store.StagingDirectory, $"{Guid.NewGuid():N}.metapkg.tmp");
        try
        {
            {
                // The inner block disposes the stream, closing the file, before it is hashed and
                // read. Otherwise the later reads and the move would meet a file still open with
                // FileShare.None.
                await using var target = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous);
                await package.CopyToAsync(target, cancellationToken);
            }

            // The hash is taken from the bytes on disk, so the data that was verified is the same
            // data that is later moved into the release.
            var packageSha = await ComputeSha256Async(temporaryPath, cancellationToken);
            // A blank expected hash skips the check. A supplied hash is trimmed and compared as
            // decoded bytes, so a hash in upper-case hex still matches the lower-case computed
            // value.
            if (!string.IsNullOrWhiteSpace(expectedSha256) && !FixedHashEquals(packageSha, expectedSha256.Trim()))
            {
                return FailStage($"Uploaded package SHA-256 is '{packageSha}', expected '{expectedSha256}'.");
            }

            // A package that fails validation is rejected, and its diagnostics are joined with
            // single spaces into the error text.
            var read = await new RuntimePackageReader().ReadAsync(temporaryPath, cancellationToken);
            if (!read.IsSuccess)
            {
                return FailStage(string.Join(" ", read.Diagnostics));
            }

            // The id is a 15-character UTC timestamp, a dash and 12 hash characters: 28 characters
            // in all.
            var releaseId = BuildReleaseId(packageSha);
            while (Directory.Exists(_store.GetReleaseDirectory(releaseId)))
            {
                // Each collision appends a dash and a GUID, then cuts the result to the old length
                // plus 9, which keeps the dash and 8 GUID characters, with a cap of 65. For
                // example, a 28-character id becomes 37 characters.
                releaseId = $"{releaseId}-{Guid.NewGuid():N}"[..Math.Min(releaseId.Length + 9, 65)];
            }

            Directory.CreateDirectory(_store.GetReleaseDirectory(releaseId));
            var finalPackagePath = _store.GetPackagePath(releaseId);
            // With overwrite set to false, an unexpected existing package file raises an error and
            // ends in the catch block. It is never replaced.
            File.Move(temporaryPath, finalPackagePath, overwrite: false);
            var release = new RuntimeReleaseDescriptor(
                releaseId,
                read.Package!.Manifest.ProjectId,
                read.Package.Manifest.ProjectName,
                packageSha,
                read.Package.Manifest.ContentSha256,
                finalPackagePath,
                DateTimeOffset.UtcNow);
            // The descriptor is written only after the package sits at its final path, so every
            // stored descriptor points at a file that was moved successfully.
            await _store.WriteReleaseAsync(release, cancellationToken);
            var pruneWarning = await TryPruneProjectReleasesAsync();
            // Assigning the prune result also clears any earlier error when pruning succeeds,
            // because TryPruneProjectReleasesAsync then returns null.
            _lastError = pruneWarning;
            _logger.LogInformation("Project release {ReleaseId} ({ProjectId}) was staged.", release.Id, release.ProjectId);
            return new RuntimeStageResult(true, release, null);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _lastError = ex.Message;
            _logger.LogError(ex, "Could not stage Runtime project package.");
            return new RuntimeStageResult(false, null, ex.Message);
        }
        finally
        {
            // This deletes the temporary file on every path that failed before File.Move. After a
            // successful move the file no longer exists at this path.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
            ExitOperation();
        }
    }

    /// <summary>Activates a staged release. On failure the pre-activation operational data is restored and, if requested, the previous release is restarted.</summary>
    public async Task<RuntimeActivationResult> ActivateAsync(string releaseId, RuntimeActivationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!await TryEnterAsync("Activate project", cancellationToken))
        {
            return BusyResult();
        }

        // These locals record how far activation got. The catch and finally blocks use them to
        // choose between restoring the snapshot, restarting the old release, or deleting the
        // snapshot.
        RuntimeOperationalSnapshot? preparedSnapshot = null;
        RuntimeReleaseDescriptor? previousRelease = null;
        RuntimeAgentPersistentState? currentState = null;
        var dataRestored = false;
        var runtimeStopped = false;
        var commit = false;
        var discardPreparedSnapshot = false;
        try
        {
            var target = await _store.ReadReleaseAsync(releaseId, cancellationToken);
            if (target is null)
            {
                // An unknown release is reported through Failure before anything is stopped.
                // Failure names whatever release the engine snapshot shows as running.
                return Failure($"Runtime release '{releaseId}' does not exist.");
            }

            currentState = await _store.ReadAsync(cancellationToken);
            if (!string.IsNullOrWhiteSpace(currentState.CurrentReleaseId))
            {
                // previousRelease stays null both when no release is current and when the current
                // descriptor is missing. In either case recovery later restarts nothing.
                previousRelease = await _store.ReadReleaseAsync(currentState.CurrentReleaseId, cancellationToken);
            }

            // The snapshot plan is prepared while the engine still runs. Only the capture itself
            // happens after the stop.
            var plan = await _store.PrepareOperationalSnapshotAsync(cancellationToken);

            await _engine.StopAsync(cancellationToken);
            // The flag lets the outer catch restart the previous release when snapshot creation
            // fails after the engine was already stopped.
            runtimeStopped = true;
            // The snapshot records the transition from the previous release id (possibly null) to
            // the target id. RollbackAsync later checks the snapshot against these ids.
            preparedSnapshot = await _store.CreateOperationalSnapshotAsync(previousRelease?.Id, target.Id, plan, cancellationToken);
            string? activationWarning = null;
            var canceled = false;
            try
            {
                await _engine.StartAsync(target, cancellationToken);
                // A failed health gate does not throw. Its message becomes the warning, and
                // control falls through to recovery below the try block.
                var health = await _engine.WaitUntilHealthyAsync(target, TimeSpan.FromSeconds(20), cancellationToken);
                if (!health.Passed)
                {
                    activationWarning = health.Message;
                }
                else
                {
                    // The old current release becomes the previous release. A rollback snapshot id
                    // is stored only when there was a previous release, so after a first
                    // activation RollbackAsync refuses to run.
                    var nextState = new RuntimeAgentPersistentState(
                        target.Id,
                        previousRelease?.Id,
                        request.AutoStart,
                        currentState.HmiUrls,
                        DateTimeOffset.UtcNow,
                        previousRelease is null ? null : preparedSnapshot.Id);
                    await _store.WriteAsync(nextState, cancellationToken);
                    // Once the state is durable, commit stops the finally block from deleting the
                    // snapshot. Any later exception no longer undoes the activation.
                    commit = true;
                    // Remove obsolete hot copies after the new state is durable. Cleanup must never hide
                    // a successful activation; a warning is delivered instead.
                    var snapshotPruneWarning = await TryPruneSnapshotsAsync(nextState.RollbackSnapshotId);
                    var releasePruneWarning = await TryPruneProjectReleasesAsync();
                    activationWarning = CombineWarnings(snapshotPruneWarning, releasePruneWarning);
                    _lastError = activationWarning;
                    _logger.LogInformation("Project release {ReleaseId} passed health gate and became current. Operational snapshot: {SnapshotId}.", target.Id, preparedSnapshot.Id);
                    // The third argument is false because no rollback took place. Prune failures
                    // are appended as a warning but do not make the result a failure.
                    return new RuntimeActivationResult(true, target.Id, false, "Project release activated and passed the health gate. All operational Runtime data remains in place." + (activationWarning is null ? string.Empty : " Warning: " + activationWarning), _engine.Snapshot);
                }
            }
            catch (Exception ex)
            {
                activationWarning = ex.Message;
                // A cancellation counts as the caller's only when the token is actually cancelled.
                // An OperationCanceledException from elsewhere is treated as an ordinary failure.
                canceled = ex is OperationCanceledException && cancellationToken.IsCancellationRequested;
            }

            // CancellationToken.None lets recovery finish even when the caller cancelled. The
            // previous release is restarted only if the request asks for automatic rollback.
            var recovery = await RecoverOperationalStateAsync(preparedSnapshot, previousRelease, request.AutomaticRollback, CancellationToken.None);
            dataRestored = recovery.DataRestored;
            // The prepared snapshot is discarded only when its data was restored. If the restore
            // failed, the snapshot is kept.
            discardPreparedSnapshot = recovery.DataRestored;
            _lastError = "Activation failed: " + activationWarning;
            _logger.LogWarning("Project release {ReleaseId} activation failed. Recovery result: {RecoveryMessage}", target.Id, recovery.Message);
            if (canceled)
            {
                // This exception passes through the outer catch below. With dataRestored already
                // set, that catch skips a second recovery and rethrows.
                throw new OperationCanceledException(cancellationToken);
            }

            // A release id is reported only when the previous release restarted and passed its
            // health gate. Otherwise null signals that no Runtime is confirmed running.
            return new RuntimeActivationResult(false,
                recovery.RuntimeRestored ? previousRelease?.Id : null,
                recovery.RuntimeRestored,
                "Activation failed: " + activationWarning + ". " + recovery.Message,
                _engine.Snapshot);
        }
        catch (Exception ex)
        {
            // This branch handles exceptions raised after the snapshot exists but outside the
            // inner try, such as a failure while logging or assembling the failure result.
            // Recovery runs unless data was already restored.
            if (preparedSnapshot is not null && !dataRestored)
            {
                var recovery = await RecoverOperationalStateAsync(preparedSnapshot, previousRelease, request.AutomaticRollback, CancellationToken.None);
                dataRestored = recovery.DataRestored;
                discardPreparedSnapshot = recovery.DataRestored;
                _logger.LogWarning("Activation failed before it could commit. Recovery result: {RecoveryMessage}", recovery.Message);
            }
            else if (preparedSnapshot is null && previousRelease is not null && runtimeStopped)
            {
                try
                {
                    await _engine.StartAsync(previousRelease, CancellationToken.None);
                }
                catch (Exception startEx)
                {
                    _logger.LogError(startEx, "Could not restart the current Runtime after activation preparation failed.");
                }
            }

            if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            _lastError = ex.Message;
            _logger.LogError(ex, "Could not activate Runtime project release {ReleaseId}.", releaseId);
            return Failure(ex.Message);
        }
        finally
        {
            // A snapshot is deleted only when activation did not commit and its data was restored
            // successfully. An unrestored snapshot stays on disk.
            if (preparedSnapshot is not null && !commit && discardPreparedSnapshot)
            {
                await TryDeleteSnapshotAsync(preparedSnapshot.Id);
            }

            ExitOperation();
        }
    }

    /// <summary>Restores the previous project release and its complete pre-activation operational database snapshot.</summary>
    public async Task<RuntimeActivationResult> RollbackAsync(CancellationToken cancellationToken = default)
    {
        if (!await TryEnterAsync("Rollback project", cancellationToken))
        {
            return BusyResult();
        }

        RuntimeOperationalSnapshot? currentSnapshot = null;
        RuntimeReleaseDescriptor? currentRelease = null;
        var dataRestored = false;
        var runtimeStopped = false;
        var committed = false;
        var discardCurrentSnapshot = false;
        try
        {
            // Rollback needs a current release, a previous release and a stored snapshot id. Each
            // missing piece ends in a failure result before the engine is touched.
            var state = await _store.ReadAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(state.CurrentReleaseId))
            {
                return Failure("No current project release is configured.");
            }
            if (string.IsNullOrWhiteSpace(state.PreviousReleaseId))
            {
                return Failure("No previous project release is available.");
            }
            if (string.IsNullOrWhiteSpace(state.RollbackSnapshotId))
            {
                return Failure("The previous project release has no operational-data snapshot; rollback was refused to protect live data.");
            }

            currentRelease = await _store.ReadReleaseAsync(state.CurrentReleaseId, cancellationToken);
            if (currentRelease is null)
            {
                return Failure($"Current release '{state.CurrentReleaseId}' was not found.");
            }
            var previousRelease = await _store.ReadReleaseAsync(state.PreviousReleaseId, cancellationToken);
            if (previousRelease is null)
            {
                return Failure($"Previous release '{state.PreviousReleaseId}' was not found.");
            }

            var snapshot = await _store.ReadOperationalSnapshotAsync(state.RollbackSnapshotId, cancellationToken);
            if (snapshot is null)
            {
                return Failure($"Operational-data snapshot '{state.RollbackSnapshotId}' was not found; rollback was refused.");
            }
            // The snapshot must describe exactly the transition from the previous release to the
            // current one, compared ordinally. A snapshot from any other transition would restore
            // unrelated data.
            if (!string.Equals(snapshot.SourceReleaseId, previousRelease.Id, StringComparison.Ordinal)
                || !string.Equals(snapshot.TargetReleaseId, currentRelease.Id, StringComparison.Ordinal))
            {
                return Failure("The operational-data snapshot does not match the current/previous project transition; rollback was refused.");
            }

            var plan = await _store.PrepareOperationalSnapshotAsync(cancellationToken);

            await _engine.StopAsync(cancellationToken);
            runtimeStopped = true;
            // The current data is captured as a transition from the current release to the
            // previous one before the old snapshot overwrites it. This is what allows a failed
            // rollback to bring the current data back.
            currentSnapshot = await _store.CreateOperationalSnapshotAsync(currentRelease.Id, previousRelease.Id, plan, cancellationToken);
            // If this restore throws, the outer catch restores the snapshot just captured and
            // restarts the current release.
            await _store.RestoreOperationalSnapshotAsync(snapshot, cancellationToken);
            string? failure = null;
            var canceled = false;
            try
            {
                await _engine.StartAsync(previousRelease, cancellationToken);
                var health = await _engine.WaitUntilHealthyAsync(previousRelease, TimeSpan.FromSeconds(20), cancellationToken);
                if (!health.Passed)
                {
                    failure = health.Message;
                }
                else
                {
                    // Current and previous ids swap, and the new snapshot becomes the rollback
                    // point. A second rollback therefore returns to the release that was just
                    // left.
                    await _store.WriteAsync(state with
                    {
                        CurrentReleaseId = previousRelease.Id,
                        PreviousReleaseId = currentRelease.Id,
                        RollbackSnapshotId = currentSnapshot.Id,
                        UpdatedAtUtc = DateTimeOffset.UtcNow
                    }, cancellationToken);
                    committed = true;
                    // Only the snapshot just taken is kept. The snapshot that was restored is no
                    // longer referenced by the state.
                    var snapshotPruneWarning = await TryPruneSnapshotsAsync(currentSnapshot.Id);
                    var releasePruneWarning = await TryPruneProjectReleasesAsync();
                    var warning = CombineWarnings(snapshotPruneWarning, releasePruneWarning);
                    _lastError = warning;
                    _logger.LogInformation("Project rollback restored release {ReleaseId} and operational snapshot {SnapshotId}.", previousRelease.Id, snapshot.Id);
                    return new RuntimeActivationResult(true, previousRelease.Id, true, "Previous project release and its complete operational-data snapshot were restored." + (warning is null ? string.Empty : " Warning: " + warning), _engine.Snapshot);
                }
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                canceled = ex is OperationCanceledException && cancellationToken.IsCancellationRequested;
            }

            // Recovery always restarts the current release here, whatever the original activation
            // request asked for.
            var restore = await RecoverOperationalStateAsync(currentSnapshot, currentRelease, true, CancellationToken.None);
            dataRestored = restore.DataRestored;
            discardCurrentSnapshot = restore.DataRestored;
            _lastError = "Rollback failed: " + failure;
            if (canceled)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            // The rollback flag is false on this path. The current release id appears only if that
            // release restarted healthy.
            return new RuntimeActivationResult(false, restore.RuntimeRestored ? currentRelease.Id : null, false, "Rollback candidate did not pass the health gate: " + failure + ". " + restore.Message, _engine.Snapshot);
        }
        catch (Exception ex)
        {
            // This branch covers exceptions after the current snapshot exists, including a failed
            // restore of the old snapshot.
            if (currentSnapshot is not null && currentRelease is not null && !dataRestored)
            {
                var restore = await RecoverOperationalStateAsync(currentSnapshot, currentRelease, true, CancellationToken.None);
                dataRestored = restore.DataRestored;
                discardCurrentSnapshot = restore.DataRestored;
                _logger.LogWarning("Project rollback failed before it could commit. Recovery result: {RecoveryMessage}", restore.Message);
            }
            else if (currentSnapshot is null && currentRelease is not null && runtimeStopped)
            {
                try
                {
                    await _engine.StartAsync(currentRelease, CancellationToken.None);
                }
                catch (Exception startEx)
                {
                    _logger.LogError(startEx, "Could not restart the current Runtime after rollback preparation failed.");
                }
            }

            if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            _lastError = ex.Message;
            return Failure(ex.Message);
        }
        finally
        {
            if (currentSnapshot is not null && !committed && discardCurrentSnapshot)
            {
                await TryDeleteSnapshotAsync(currentSnapshot.Id);
            }

            ExitOperation();
        }
    }

    /// <summary>Starts the currently selected release without changing it.</summary>
    public async Task<RuntimeEngineSnapshot> StartCurrentAsync(CancellationToken cancellationToken = default)
    {
        if (!await TryEnterAsync("Start Runtime", cancellationToken))
        {
            // Unlike activation, the lifecycle commands report a busy gate by throwing. Their
            // errors propagate and do not update LastError.
            throw ManagementOperationInProgress();
        }
        try
        {
            var state = await _store.ReadAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(state.CurrentReleaseId))
            {
                throw new InvalidOperationException("No current project release is configured.");
            }
            // Both an unset current id and a missing descriptor raise InvalidOperationException.
            // The finally block still releases the gate.
            var release = await _store.ReadReleaseAsync(state.CurrentReleaseId, cancellationToken) ?? throw new InvalidOperationException($"Current release '{state.CurrentReleaseId}' was not found.");
            return await _engine.StartAsync(release, cancellationToken);
        }
        finally { ExitOperation(); }
    }

    /// <summary>Stops Runtime without changing local project-release or operational-data state.</summary>
    public async Task<RuntimeEngineSnapshot> StopAsync(CancellationToken cancellationToken = default)
    {
        if (!await TryEnterAsync("Stop Runtime", cancellationToken))
        {
            throw ManagementOperationInProgress();
        }
        try { return await _engine.StopAsync(cancellationToken); }
        finally { ExitOperation(); }
    }

    /// <summary>Restarts the currently selected release without changing its project or operational data.</summary>
    public async Task<RuntimeEngineSnapshot> RestartAsync(CancellationToken cancellationToken = default)
    {
        if (!await TryEnterAsync("Restart Runtime", cancellationToken))
        {
            throw ManagementOperationInProgress();
        }
        try
        {
            var state = await _store.ReadAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(state.CurrentReleaseId))
            {
                throw new InvalidOperationException("No current project release is configured.");
            }
            var release = await _store.ReadReleaseAsync(state.CurrentReleaseId, cancellationToken) ?? throw new InvalidOperationException($"Current release '{state.CurrentReleaseId}' was not found.");
            // The restart is delegated to the engine with the same release. The persistent state
            // is only read, never written.
            return await _engine.RestartAsync(release, cancellationToken);
        }
        finally { ExitOperation(); }
    }

    /// <summary>
    /// Stops the engine, restores the snapshot, then optionally starts and health-checks a release.
    /// Each stage catches its own errors and returns a result, so callers decide from the two flags
    /// whether to delete the snapshot and which release to report.
    /// </summary>
    private async Task<OperationalRecoveryResult> RecoverOperationalStateAsync(RuntimeOperationalSnapshot snapshot, RuntimeReleaseDescriptor? releaseToRestart, bool restartRelease, CancellationToken cancellationToken)
    {
        try
        {
            await _engine.StopAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // The restore is skipped when the stop fails. DataRestored is then false, so the
            // caller keeps the snapshot.
            return new OperationalRecoveryResult(false, false, "Operational data was not restored because Runtime could not be stopped safely: " + ex.Message);
        }

        try
        {
            await _store.RestoreOperationalSnapshotAsync(snapshot, cancellationToken);
        }
        catch (Exception ex)
        {
            return new OperationalRecoveryResult(false, false, $"Operational-data snapshot '{snapshot.Id}' could not be restored: {ex.Message}");
        }

        // This path applies when a restart was not requested or there was no previous release, as
        // after a first activation. The data is restored and the engine is left stopped.
        if (!restartRelease || releaseToRestart is null)
        {
            return new OperationalRecoveryResult(true, false, "The complete pre-activation operational-data snapshot was restored; no previous Runtime was started.");
        }

        try
        {
            await _engine.StartAsync(releaseToRestart, cancellationToken);
            // This uses the same 20-second health gate as activation. A failed gate still reports
            // the data as restored.
            var health = await _engine.WaitUntilHealthyAsync(releaseToRestart, TimeSpan.FromSeconds(20), cancellationToken);
            return health.Passed
                ? new OperationalRecoveryResult(true, true, $"The complete operational-data snapshot and Runtime release '{releaseToRestart.Id}' were restored.")
                : new OperationalRecoveryResult(true, false, $"Operational data was restored, but Runtime release '{releaseToRestart.Id}' did not pass its health gate: {health.Message}");
        }
        catch (Exception ex)
        {
            return new OperationalRecoveryResult(true, false, $"Operational data was restored, but Runtime release '{releaseToRestart.Id}' could not be started: {ex.Message}");
        }
    }

    private async Task<bool> TryEnterAsync(string operation, CancellationToken cancellationToken)
    {
        // A zero timeout returns false at once when the gate is held. An already-cancelled token
        // throws instead of returning.
        if (!await _operationGate.WaitAsync(0, cancellationToken))
        {
            return false;
        }
        // The flag and the operation name are set only after the gate is acquired, so a refused
        // caller never overwrites LastOperation.
        Interlocked.Exchange(ref _operationInProgress, 1);
        _lastOperation = operation;
        return true;
    }

    /// <summary>
    /// This must run exactly once for each successful TryEnterAsync. Every public operation calls
    /// it from a finally block; calling it twice would let two operations run together.
    /// </summary>
    private void ExitOperation()
    {
        Interlocked.Exchange(ref _operationInProgress, 0);
        _operationGate.Release();
    }

    private RuntimeStageResult FailStage(string error)
    {
        _lastError = error;
        return new RuntimeStageResult(false, null, error);
    }

    /// <summary>
    /// This runs after the state is committed and without a cancellation token. A failure is logged
    /// and returned as warning text, never thrown.
    /// </summary>
    private async Task<string?> TryPruneSnapshotsAsync(string? retainedSnapshotId)
    {
        try
        {
            await _store.PruneOperationalSnapshotsAsync(retainedSnapshotId);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove obsolete Runtime operational-data snapshots after state commit.");
            return "Obsolete operational-data snapshots could not be removed: " + ex.Message;
        }
    }

    /// <summary>
    /// Deletion errors are only logged, so cleanup in a finally block cannot replace the real
    /// outcome or exception.
    /// </summary>
    private async Task TryDeleteSnapshotAsync(string snapshotId)
    {
        try
        {
            await _store.DeleteOperationalSnapshotAsync(snapshotId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove unused Runtime operational-data snapshot {SnapshotId}.", snapshotId);
        }
    }

    private async Task<string?> TryPruneProjectReleasesAsync()
    {
        try
        {
            // The state is read again so that the releases it names as current and previous are
            // passed to the prune, along with the fixed count 8.
            var state = await _store.ReadAsync();
            await _store.PruneProjectReleasesAsync(state.CurrentReleaseId, state.PreviousReleaseId, 8);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove obsolete staged Runtime project releases.");
            return "Obsolete staged project releases could not be removed: " + ex.Message;
        }
    }

    /// <summary>
    /// Blank warnings are dropped and the rest are joined with spaces. If none are left, the result
    /// is null, so a successful operation clears LastError.
    /// </summary>
    private static string? CombineWarnings(params string?[] warnings)
    {
        var present = warnings.Where(message => !string.IsNullOrWhiteSpace(message)).ToArray();
        return present.Length == 0 ? null : string.Join(" ", present);
    }

    private RuntimeActivationResult Failure(string message)
    {
        _lastError = message;
        // Both the release id and the snapshot come from the engine at the moment of failure. They
        // describe what is running, not what was requested.
        return new RuntimeActivationResult(false, _engine.Snapshot.ReleaseId, false, message, _engine.Snapshot);
    }

    private RuntimeActivationResult BusyResult() => new(false, _engine.Snapshot.ReleaseId, false, "Another Runtime management operation is already in progress.", _engine.Snapshot);
    private static InvalidOperationException ManagementOperationInProgress() => new("Another Runtime management operation is already in progress.");

    /// <summary>
    /// The UTC timestamp uses the format yyyyMMdd-HHmmss, followed by a dash and the first 12 hash
    /// characters in lower case. The input must be at least 12 characters long.
    /// </summary>
    private static string BuildReleaseId(string sha256) => $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{sha256[..12].ToLowerInvariant()}";

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        // The file is opened read-only with shared read access and a sequential-scan hint. The
        // result is 64 lower-case hex characters.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Both strings are decoded from hex, so case does not matter. Odd-length or non-hex input
    /// raises FormatException, which becomes false. The byte comparison takes the same time
    /// regardless of where the bytes differ.
    /// </summary>
    private static bool FixedHashEquals(string actual, string expected)
    {
        try
        {
            var left = Convert.FromHexString(actual);
            var right = Convert.FromHexString(expected);
            return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// DataRestored decides whether the callers delete the snapshot. RuntimeRestored decides which
    /// release id they report.
    /// </summary>
    private sealed record OperationalRecoveryResult(bool DataRestored, bool RuntimeRestored, string Message);
}
