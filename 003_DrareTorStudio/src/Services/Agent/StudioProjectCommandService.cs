/*
 * Manages agent change sets against the project open in Studio. Each change set copies the project
 * directory into a private draft, applies operations to that copy, and validates it with model
 * checks and a compile. It is then submitted for review, and is either rejected or replayed on the
 * live Studio model and saved. Before a replay, the live project directory is copied to a
 * snapshot, so Revert can restore the files and reload the project as long as nothing changed
 * after the apply. Staleness is detected by comparing the Studio instance, project id, path,
 * context token, workspace revision and a content hash taken when the set began. Apply, Revert and
 * live builds reach Studio through IStudioThread, and Apply and Revert are serialised by one
 * semaphore.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DrareTor.MetaML;
using DrareTor.ProjectCompiler;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.ProjectSystem;
using DrareTor.Rendering.Core;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// The plain dictionaries below are read and written without locks. Only Apply and Revert take
/// _operationGate, and _busyChangeSets keeps validate, draft build and apply of one change set from
/// overlapping.
/// </summary>
public sealed class StudioProjectCommandService : IProjectCommandService
{
    /// <summary>
    /// Called on every access rather than cached, so each check sees whichever Studio view model is
    /// current. It may return null.
    /// </summary>
    private readonly Func<StudioViewModel?> _studio;
    /// <summary>
    /// Marshals work onto the Studio thread. It is used for snapshots, replay, saves and revert
    /// commits.
    /// </summary>
    private readonly IStudioThread _thread;
    private readonly ProjectDirectoryService _projects;
    private readonly ScreenMetaMlSerializer _serializer;
    /// <summary>
    /// Drafts, packages, snapshots, reviews and live build outputs are all stored in subdirectories
    /// of this root.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Persisted review records under _root/reviews. EnsureReviewsLoaded reads them by project id,
    /// and submit, reject and apply write them.
    /// </summary>
    private readonly AgentReviewStore _reviews;
    /// <summary>
    /// Key of the last review load, built as id|path|context token. Reviews are merged again only
    /// when this key differs.
    /// </summary>
    private string? _reviewsLoadedFor;
    /// <summary>
    /// Optional hook awaited after the build directory is created and before the live project is
    /// saved. An exception from it becomes an AGENT_BUILD failure.
    /// </summary>
    internal Func<CancellationToken, Task>? BeforeLiveBuildCompile { get; set; }
    /// <summary>
    /// Optional hook awaited after the package is hashed and before the final currency check, so
    /// any Studio change it causes makes the build fail.
    /// </summary>
    internal Func<CancellationToken, Task>? BeforeLiveBuildPublish { get; set; }

    /// <summary>
    /// Returns true only when the same Studio instance still has the captured context token, id,
    /// path (case-insensitive) and workspace revision, and no document holds unaccepted XML. With
    /// saved set, it also requires that nothing is unsaved, which is the check made after save and
    /// compile.
    /// </summary>
    private bool LiveBuildCurrent(LiveBuildContext capture, bool saved = false)
    {
        var studio = _studio();
        return ReferenceEquals(studio, capture.Studio) && capture.Studio.IsProjectOpen && capture.Studio.ProjectContextToken == capture.Opening &&
               capture.Studio.ProjectId == capture.ProjectId && string.Equals(capture.Studio.ProjectFilePath, capture.Path, StringComparison.OrdinalIgnoreCase) &&
               capture.Studio.WorkspaceRevision == capture.Revision && capture.Studio.Documents.All(d => !d.HasUnacceptedXmlChanges) &&
               (!saved || !capture.Studio.HasUnsavedChanges);
    }

    /// <summary>
    /// Failed result with no package or hash and one AGENT_BUILD error. The final false matches the
    /// other live-build results, while draft builds pass true.
    /// </summary>
    private static AgentBuildResult LiveBuildFailure(string message) => new(false, null, null, [new("AGENT_BUILD", "Error", message, null)], false);

    /// <summary>
    /// Both paths are made absolute and stripped of trailing separators, then compared
    /// case-insensitively. Example: root /work/app/build against directory /work/app/ becomes
    /// /work/app/build against /work/app, which starts with /work/app/, so the result is true. A
    /// sibling such as /work/apps is not counted as inside.
    /// </summary>
    internal static bool BuildRootInsideProject(string root, string directory)
    {
        var buildRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        var projectDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        return buildRoot.Equals(projectDirectory,StringComparison.OrdinalIgnoreCase)||buildRoot.StartsWith(projectDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Captures the Studio state, enters a Studio operation, rechecks, saves at the captured
    /// revision, compiles into a fresh directory, hashes the package and rechecks. Output is
    /// discarded unless the project is still current and fully saved.
    /// </summary>
    private async Task<AgentBuildResult> BuildLiveAsync(CancellationToken cancellationToken)
    {
        // The snapshot is read on the Studio thread so its fields are consistent. It is null when
        // no project, context token or file path exists.
        var snapshot = await _thread.InvokeAsync<LiveBuildContext?>(() =>
        {
            var studio = _studio();
            if (studio is not { IsProjectOpen: true } || studio.ProjectContextToken is not { } opening || studio.ProjectFilePath is not { } path) return null;
            return new LiveBuildContext(studio, opening, studio.ProjectId, path, studio.WorkspaceRevision);
        });
        if (snapshot is not {} capture) return LiveBuildFailure("Open a project and wait for Studio to finish loading before building.");
        // Every path after entering must call LeaveStudioOperation. The two early returns below do
        // it themselves, and the finally covers everything inside the later try.
        try
        {
            // Cancellation while waiting to enter returns an unsuccessful result with no
            // diagnostics.
            await capture.Studio.EnterStudioOperationAsync(cancellationToken);
        }
        catch(OperationCanceledException) { return new(false,null,null,[],false); }
        // Rechecked because the project may have changed or been reopened while this call was
        // waiting to enter.
        if (!LiveBuildCurrent(capture))
        {
            capture.Studio.LeaveStudioOperation();
            return LiveBuildFailure("Studio changed while waiting to build. Build again.");
        }
        // Live packages go under _root/projects/<ProjectId>/build.
        var output = Path.Combine(_root, "projects", capture.ProjectId, "build");
        // Refused when the build area lies in the project directory. Output there would land among
        // the files that RevisionToken and the content hashes read.
        if (BuildRootInsideProject(output, capture.Studio.ProjectDirectory))
        {
            capture.Studio.LeaveStudioOperation();
            return LiveBuildFailure("The build area must be outside the open project.");
        }
        string package;
        try
        {
            // A new id per build keeps repeated builds from overwriting each other's package.
            var buildId = "build-" + Guid.NewGuid().ToString("N");
            package = Path.Combine(output, buildId, "application.metapkg");
            Directory.CreateDirectory(Path.GetDirectoryName(package)!);
            if (BeforeLiveBuildCompile != null) await BeforeLiveBuildCompile(cancellationToken);
            // Saves only if the workspace is still at the captured revision. On false, the fresh
            // build directory is removed and an empty failure is returned.
            if (!await capture.Studio.SaveForAgentAsync(capture.Revision, cancellationToken))
            {
                if(Directory.Exists(Path.GetDirectoryName(package))) await Task.Run(()=>Directory.Delete(Path.GetDirectoryName(package)!,true));
                return new(false,null,null,[],false);
            }
            var result = await new DrareTor.ProjectCompiler.ProjectCompiler().CompileAsync(capture.Path, package, cancellationToken);
            var diagnostics = new List<ProjectAgentDiagnostic>();
            // Structured diagnostics come first. If there are none and the build failed, the plain
            // messages are used. If there are still none, a generic error is added, so a failed
            // compile reports at least one diagnostic.
            foreach (var diagnostic in result.StructuredDiagnostics) diagnostics.Add(Map(diagnostic));
            if (diagnostics.Count == 0 && !result.IsSuccess) foreach (var message in result.Diagnostics.Where(static m => !string.IsNullOrWhiteSpace(m))) diagnostics.Add(new("BUILD001", "Error", message, null));
            if (diagnostics.Count == 0 && !result.IsSuccess) diagnostics.Add(new("BUILD001", "Error", "The compiler reported a failure without a message.", null));
            // Lower-case hex SHA-256 of the package bytes, computed only when the compile
            // succeeded and the file exists.
            var hash = result.IsSuccess && File.Exists(package) ? Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(package,cancellationToken))).ToLowerInvariant() : null;
            if (BeforeLiveBuildPublish != null) await BeforeLiveBuildPublish(cancellationToken);
            // Passes saved as true, so unsaved changes made during the compile also count as not
            // current.
            var saved = LiveBuildCurrent(capture, true);
            // A package that may not match the open project is deleted together with its build
            // directory.
            if(!saved&&Directory.Exists(Path.GetDirectoryName(package))) await Task.Run(()=>Directory.Delete(Path.GetDirectoryName(package)!,true));
            // Success needs both a successful compile and a current, saved project. The
            // diagnostics are returned either way.
            return new(saved && result.IsSuccess,result.IsSuccess&&saved?package:null,result.IsSuccess&&saved?hash:null,diagnostics,false);
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested) { return new(false,null,null,[],false); }
        catch (Exception error) { return LiveBuildFailure(error.Message); }
        finally
        {
            capture.Studio.LeaveStudioOperation();
        }
    }

    /// <summary>
    /// Opening holds the ProjectContextToken and Revision holds the WorkspaceRevision, both read
    /// when the build began.
    /// </summary>
    private sealed record LiveBuildContext(StudioViewModel Studio, string Opening, string ProjectId, string Path, long Revision);

    /// <summary>
    /// All known change sets by id, including sets merged from stored reviews. No method here
    /// removes entries, so rejected, applied and reverted sets stay listed.
    /// </summary>
    private readonly Dictionary<string, AgentChangeSet> _changeSets = new(StringComparer.Ordinal);
    /// <summary>
    /// Editable draft per change set id. Drafts are removed on reject and apply. Sets merged from
    /// stored reviews have no draft, so they cannot be edited, validated or built as drafts.
    /// </summary>
    private readonly Dictionary<string, DraftProjectEditTarget> _drafts = new(StringComparer.Ordinal);
    /// <summary>
    /// Pre-apply snapshot directory per applied change set. Apply adds the entry and Revert removes
    /// it.
    /// </summary>
    private readonly Dictionary<string, string> _snapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Single-slot gate, so only one Apply or Revert runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Everything Revert checks and needs, recorded when an Apply succeeds.
    /// </summary>
    private readonly Dictionary<string, AppliedState> _appliedStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored. Validate, Apply and draft builds claim
    /// an id with TryAdd, while edit, submit and reject refuse while the id is present.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _busyChangeSets = new(StringComparer.Ordinal);

    /// <summary>
    /// The studio accessor and thread are required. When no serializer is given, the default
    /// serializer is also passed to the default ProjectDirectoryService. The default root is
    /// LocalApplicationData/DrareTor/agent.
    /// </summary>
    public StudioProjectCommandService(
        Func<StudioViewModel?> studio,
        IStudioThread thread,
        string? rootDirectory = null,
        ProjectDirectoryService? projects = null,
        ScreenMetaMlSerializer? serializer = null)
    {
        _studio = studio ?? throw new ArgumentNullException(nameof(studio));
        _thread = thread ?? throw new ArgumentNullException(nameof(thread));
        _serializer = serializer ?? new ScreenMetaMlSerializer();
        _projects = projects ?? new ProjectDirectoryService(_serializer);
        _root = rootDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrareTor", "agent");
        _reviews = new AgentReviewStore(Path.Combine(_root, "reviews"));
    }

    /// <summary>
    /// Merges stored reviews for the current project once per opening. Sets already in memory win.
    /// A stored Submitted set is marked Stale when its path, context, base revision or revision
    /// token no longer matches.
    /// </summary>
    private void EnsureReviewsLoaded()
    {
        var id = ProjectId; var path = ProjectPath;
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(path)) return;
        // The context token is part of the key, so reopening the same project file merges reviews
        // again.
        var loadKey = id + "|" + path + "|" + _studio()?.ProjectContextToken;
        if (string.Equals(_reviewsLoadedFor, loadKey, StringComparison.Ordinal)) return;
        _reviewsLoadedFor = loadKey;
        foreach (var review in _reviews.Read(id))
        {
            if (_changeSets.ContainsKey(review.ChangeSet.Id)) continue;
            var changeSet = review.ChangeSet;
            // The || chain stops early, so the costly RevisionToken hash is only computed when the
            // cheaper checks pass.
            if (changeSet.State == AgentChangeState.Submitted &&
                (!string.Equals(review.ProjectPath, path, StringComparison.OrdinalIgnoreCase) || ChangeSetContextError(changeSet) is not null || changeSet.BaseWorkspaceRevision != _studio()!.WorkspaceRevision ||
                    !string.Equals(changeSet.RevisionToken, RevisionToken, StringComparison.Ordinal)))
                changeSet.State = AgentChangeState.Stale;
            _changeSets[changeSet.Id] = changeSet;
        }
    }

    public bool IsProjectOpen => _studio()?.IsProjectOpen == true;
    public string ProjectId => _studio()?.ProjectId ?? string.Empty;
    public string ProjectPath => _studio()?.ProjectFilePath ?? string.Empty;
    /// <summary>
    /// Reads and hashes every file in the project directory on each access, producing id|full
    /// path|content hash. It returns empty when there is no project directory on disk.
    /// </summary>
    public string RevisionToken
    {
        get
        {
            var studio = _studio();
            var root = studio?.ProjectDirectory;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return string.Empty;
            var hash = ProjectContentRevision(root);
            return studio!.ProjectId + "|" + Path.GetFullPath(studio.ProjectFilePath) + "|" + hash;
        }
    }

    public MetaProject Project => _studio()?.Project ?? throw new InvalidOperationException("No project is open in Studio.");
    /// <summary>
    /// Returns the draft's project when the id names a live draft, and otherwise the open project.
    /// A null id becomes the empty key, which no generated id matches.
    /// </summary>
    public MetaProject ProjectFor(string? changeSetId)
    {
        return _drafts.TryGetValue(changeSetId ?? string.Empty, out var draft) ? draft.Project : Project;
    }
    /// <summary>
    /// Merges stored reviews first, then returns a copied array sorted newest first.
    /// </summary>
    public IReadOnlyList<AgentChangeSet> ChangeSets { get { EnsureReviewsLoaded(); return _changeSets.Values.OrderByDescending(static item => item.CreatedAtUtc).ToArray(); } }

    /// <summary>
    /// Requires an open, saved project with no XML drafts and a non-empty owning session. It then
    /// records the base context, copies the project directory and loads the copy as the draft.
    /// </summary>
    public AgentChangeSet BeginChangeSet(string sessionId, string description)
    {
        var studio = _studio() ?? throw new InvalidOperationException("No project is open in Studio.");
        if (!studio.IsProjectOpen) throw new InvalidOperationException("No project is open in Studio.");
        if (string.IsNullOrWhiteSpace(sessionId)) throw new InvalidOperationException("A change set must have an owning session.");
        if (studio.HasUnsavedChanges || studio.Documents.Any(document => document.HasUnacceptedXmlChanges))
            throw new InvalidOperationException("Save the project and resolve XML drafts before starting an agent change set.");
        if (string.IsNullOrWhiteSpace(studio.ProjectFilePath))
            throw new InvalidOperationException("Save the project before starting an agent change set.");

        var changeSet = new AgentChangeSet
        {
            Id = "cs_" + Guid.NewGuid().ToString("N")[..12],
            SessionId = sessionId,
            Description = string.IsNullOrWhiteSpace(description) ? "Agent change set" : description.Trim(),
            ProjectId = studio.ProjectId,
            RevisionToken = RevisionToken,
            ProjectPath = Path.GetFullPath(studio.ProjectFilePath),
            ProjectContextToken = studio.ProjectContextToken,
            BaseWorkspaceRevision = studio.WorkspaceRevision
        };
        var draftDirectory = Path.Combine(_root, "drafts", changeSet.Id);
        // Copies every file under the project directory into _root/drafts/<id>, and draft edits
        // then go to this copy.
        CopyDirectory(studio.ProjectDirectory, draftDirectory);
        var draftProjectPath = Path.Combine(draftDirectory, Path.GetFileName(studio.ProjectFilePath));
        // Runs the async load on the thread pool and blocks on it, keeping the method synchronous
        // without running the load's continuations on the caller's context.
        var loaded = Task.Run(() => _projects.LoadAsync(draftProjectPath)).GetAwaiter().GetResult();
        // A failed load throws with the joined messages. The copied directory is left in place.
        if (loaded.Value is null) throw new InvalidOperationException("The draft project could not be opened: " + string.Join("; ", loaded.Diagnostics.Select(item => item.Message)));
        // The set is registered only after its draft loads, so a failure leaves no half-created
        // entry.
        _drafts[changeSet.Id] = new DraftProjectEditTarget(loaded.Value, _serializer);
        _changeSets[changeSet.Id] = changeSet;
        return changeSet;
    }

    /// <summary>
    /// Does not merge stored reviews, so reviewed sets appear here only after ChangeSets has been
    /// read.
    /// </summary>
    public AgentChangeSet? FindChangeSet(string changeSetId) => !string.IsNullOrWhiteSpace(changeSetId) && _changeSets.TryGetValue(changeSetId, out var set) ? set : null;

    /// <summary>
    /// Checks that the set exists, its context is current, it is not busy, it is Draft or
    /// Submitted, and its draft exists. It then applies the operation to the draft and records the
    /// operation and an entry.
    /// </summary>
    public bool TryApplyOperation(string? changeSetId, AgentOperation operation, out string error, out AgentChangeEntry? entry)
    {
        entry = null;
        if (!_changeSets.TryGetValue(changeSetId ?? string.Empty, out var changeSet)) { error = $"Change set '{changeSetId}' does not exist."; return false; }
        var contextError = ChangeSetContextError(changeSet);
        if (contextError != null) { error = contextError; return false; }
        if (_busyChangeSets.ContainsKey(changeSetId ?? string.Empty)) { error = "This change set is being validated or applied; try again after it completes."; return false; }
        if (changeSet.State is not (AgentChangeState.Draft or AgentChangeState.Submitted)) { error = $"Change set '{changeSetId}' is {changeSet.State} and can no longer be edited."; return false; }
        if (!_drafts.TryGetValue(changeSetId ?? string.Empty, out var draft)) { error = $"The draft of change set '{changeSetId}' is no longer available."; return false; }
        if (changeSet.State == AgentChangeState.Submitted)
        {
            // Editing a submitted set returns it to Draft. The unvalidated Draft copy is stored
            // first, so if that write fails nothing changes in memory and the review stays
            // submitted.
            var draftState = changeSet with { State = AgentChangeState.Draft, Validation = AgentValidationReport.NotValidated, ValidatedOperationsHash = null };
            if (!PersistReviewState(draftState, out var reviewError)){error="The previous submitted review could not be invalidated: "+reviewError;return false;}
            _reviews.Remove(changeSetId ?? string.Empty);
            changeSet.State = AgentChangeState.Draft;
        }
        // A rejected operation is neither recorded nor counted.
        if (!ProjectOperationApplier.TryApply(draft, operation, out var entityName, out var entityType, out var entryKind, out error)) return false;
        changeSet.Operations.Add(operation);
        // Entry numbers are 1-based: with three earlier entries, the new entry is number 4.
        entry = new(changeSet.Entries.Count + 1, ProjectOperationApplier.KindOf(operation), ProjectOperationApplier.EntityTypeOf(operation), entityName, ProjectOperationApplier.TitleOf(operation, entityName), entityType, entryKind, operation.Tool);
        changeSet.Entries.Add(entry);
        // Any edit clears validation, so Apply refuses the set until it is validated again.
        changeSet.Validation = AgentValidationReport.NotValidated; changeSet.ValidatedOperationsHash = null;
        if (changeSet.State == AgentChangeState.Submitted) changeSet.State = AgentChangeState.Draft;
        return true;
    }

    /// <summary>
    /// Runs the model validator on the draft, then saves and compiles it. The result is accepted
    /// only if the context and the operations list are unchanged afterwards.
    /// </summary>
    public async Task<AgentValidationReport> ValidateChangeSetAsync(string changeSetId, CancellationToken cancellationToken = default)
    {
        var changeSet = FindChangeSet(changeSetId) ?? throw new InvalidOperationException($"Change set '{changeSetId}' does not exist.");
        var contextError = ChangeSetContextError(changeSet);
        if (contextError != null) return new(false, [new("AGENT_CONTEXT", "Error", contextError, null)], DateTimeOffset.UtcNow, false, null);
        // Stored reviews without a draft, and sets in terminal states, end here.
        if (changeSet.State is not (AgentChangeState.Draft or AgentChangeState.Submitted) || !_drafts.TryGetValue(changeSetId, out var draft)) return new(false, [new("AGENT_DRAFT", "Error", "The editable draft is unavailable in this service. Prepare and validate a new change set.", null)], DateTimeOffset.UtcNow, false, null);
        if (!_busyChangeSets.TryAdd(changeSetId, 0)) return new(false, [new("AGENT_BUSY", "Error", "This change set is already being validated or applied.", null)], DateTimeOffset.UtcNow, false, null);
        try
        {
            // The operations hash is captured before any awaits so that changes made meanwhile can
            // be detected.
            changeSet.Validation = AgentValidationReport.NotValidated; changeSet.ValidatedOperationsHash = null; var operationsHash = OperationsHash(changeSet);
            var diagnostics = ProjectModelValidator.Validate(draft.Project).Select(Map).ToList();
            // Model errors stop validation before the draft is saved or compiled.
            if (diagnostics.Any(item => item.Severity == "Error")) { var invalid = new AgentValidationReport(false, diagnostics, DateTimeOffset.UtcNow, false, null); changeSet.Validation = invalid; return invalid; }
            // One package path per change set, overwritten by each validation and by draft builds.
            var packagePath = Path.Combine(_root,"packages",changeSet.Id+".metapkg");
            try
            {
                await draft.SaveAsync(cancellationToken);
                Directory.CreateDirectory(Path.GetDirectoryName(packagePath)!);
                // The compile is given no token; cancellation is checked once the report is built.
                var result = await new DrareTor.ProjectCompiler.ProjectCompiler().CompileAsync(draft.ProjectPath, packagePath);
                diagnostics.AddRange(DescribeCompilation(result));
                var success = result.IsSuccess && File.Exists(packagePath);
                // Valid means that no diagnostic, from the model or the compile, has Error
                // severity. The package hash is only set when the compile produced the file.
                var report = new AgentValidationReport(!diagnostics.Any(item => item.Severity == "Error"), diagnostics, DateTimeOffset.UtcNow, result.IsSuccess, success ? Sha256File(packagePath) : null);
                var publish = BeforeValidationPublish; if (publish != null) await publish(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                var stale = ChangeSetContextError(changeSet);
                // A context change or an operations change replaces the report with a single
                // AGENT_STALE_VALIDATION error.
                if (stale != null || operationsHash != OperationsHash(changeSet)) report = new(false,[new("AGENT_STALE_VALIDATION","Error",stale??"The draft changed during validation. Validate it again.",null)],DateTimeOffset.UtcNow,false,null);
                // The hash is kept only for a valid report, and Apply requires it to equal the
                // current operations hash.
                changeSet.Validation = report; changeSet.ValidatedOperationsHash = report.IsValid ? operationsHash : null;
                return report;
            }
            catch (Exception error) when(error is not OperationCanceledException) { diagnostics.Add(new("AGENT001","Error","The draft could not be saved or compiled: "+error.Message,null)); var failed = new AgentValidationReport(false,diagnostics,DateTimeOffset.UtcNow,false,null); changeSet.Validation = failed; return failed; }
        }
        catch (Exception error) when(error is not OperationCanceledException) { var failed = new AgentValidationReport(false,[new("AGENT_VALIDATION","Error",error.Message,null)],DateTimeOffset.UtcNow,false,null); changeSet.Validation = failed; changeSet.ValidatedOperationsHash = null; return failed; }
        finally { _busyChangeSets.TryRemove(changeSetId, out _); }
    }

    /// <summary>
    /// Moves a Draft or Submitted set with at least one entry to Submitted and stores it. A
    /// validation is not required here; Apply checks it.
    /// </summary>
    public bool SubmitChangeSet(string changeSetId, out string error)
    {
        error = string.Empty;
        var changeSet = FindChangeSet(changeSetId);
        if (changeSet is null) { error = $"Change set '{changeSetId}' does not exist."; return false; }
        var contextError = ChangeSetContextError(changeSet);
        if (contextError != null)
        {
            // A context mismatch marks an editable set Stale, so it can no longer be edited or
            // submitted.
            if (changeSet.State is AgentChangeState.Draft or AgentChangeState.Submitted) changeSet.State = AgentChangeState.Stale;
            error = contextError;
            return false;
        }
        if (_busyChangeSets.ContainsKey(changeSetId)) { error = "This change set is being validated or applied."; return false; }
        if (changeSet.State is not (AgentChangeState.Draft or AgentChangeState.Submitted))
        {
            error = $"Change set '{changeSetId}' is {changeSet.State} and cannot be submitted again.";
            return false;
        }
        if (changeSet.Entries.Count == 0) { error = "An empty change set cannot be submitted for review."; return false; }
        // Compares the base workspace revision and the full content token with the current ones.
        // Any later save or edit makes the set Stale.
        if (_studio()!.WorkspaceRevision != changeSet.BaseWorkspaceRevision || !string.Equals(changeSet.RevisionToken, RevisionToken, StringComparison.Ordinal))
        {
            changeSet.State = AgentChangeState.Stale;
            error = "The project changed after this change set was started, so it no longer describes the open project.";
            return false;
        }
        changeSet.State = AgentChangeState.Submitted;
        // On a failed write, the state goes back to Draft even if the set was already Submitted
        // before.
        if (!PersistReviewState(changeSet, out var persistenceError))
        {
            changeSet.State = AgentChangeState.Draft;
            error = "The review could not be saved: " + persistenceError;
            return false;
        }
        // Subscribers are notified only after the submitted state has been stored.
        ChangeSetSubmitted?.Invoke(changeSet);
        return true;
    }

    public event Action<AgentChangeSet>? ChangeSetSubmitted;

    /// <summary>
    /// Allowed from Draft, Submitted or Stale, without a context check. The rejected copy is stored
    /// before anything in memory changes.
    /// </summary>
    public bool RejectChangeSet(string changeSetId, string reason, out string error)
    {
        error = string.Empty;
        var changeSet = FindChangeSet(changeSetId);
        if (changeSet is null) { error = $"Change set '{changeSetId}' does not exist."; return false; }
        if (_busyChangeSets.ContainsKey(changeSetId)) { error = "This change set is being validated or applied."; return false; }
        if (changeSet.State is not (AgentChangeState.Draft or AgentChangeState.Submitted or AgentChangeState.Stale))
        {
            error = $"Change set '{changeSetId}' is {changeSet.State} and cannot be rejected.";
            return false;
        }
        var rejected = changeSet with { State = AgentChangeState.Rejected, RejectedReason = reason };
        if (!PersistReviewState(rejected, out var persistenceError))
        {
            error = "The review decision could not be saved: " + persistenceError;
            return false;
        }
        // After the rejected state is saved, the set is updated, its review entry is removed by
        // id, and its draft and copied directory are dropped.
        changeSet.State = AgentChangeState.Rejected;
        changeSet.RejectedReason = reason;
        _reviews.Remove(changeSetId);
        _drafts.Remove(changeSetId);
        DeleteDirectory(Path.Combine(_root,"drafts",changeSetId));
        return true;
    }

    /// <summary>
    /// Replays a submitted, validated change set on the live Studio model under the gate, saves the
    /// project, and records an applied state for Revert. Failures after a replay has started mark
    /// the set ApplyFailed.
    /// </summary>
    public async Task<ApplyAgentChangeSetResult> ApplyChangeSetAsync(string changeSetId, string? appliedBy, CancellationToken cancellationToken = default)
    {
        var changeSet = FindChangeSet(changeSetId);
        // Checked before taking the gate. The id is also used to build the snapshot path, and a
        // valid id cannot contain separators or dots.
        if (changeSet is null || !SafeChangeSetId(changeSetId)) return new(false,"This change set is unknown to this service.",[],0);
        // Cancellation while waiting for the gate returns before anything is touched, and no gate
        // release is owed.
        try { await _operationGate.WaitAsync(cancellationToken); }
        catch (OperationCanceledException) { return new(false,"Apply was cancelled before any operation.",[],0); }
        // applied counts operations that succeeded and touched records that the live replay began.
        // ApplyFailure uses both to decide on ApplyFailed. boundStudio and contextChanged let the
        // finally detach the handler.
        var busy = false; var applied = 0; var touched = false; StudioViewModel? boundStudio = null; PropertyChangedEventHandler? contextChanged = null;
        // Linked source, so the context handler can cancel the replay in addition to the caller's
        // token.
        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var operationToken = operationCancellation.Token;
        try
        {
            try
            {
                // busy is true only when this call added the mark, so the finally removes only its
                // own mark.
                busy = _busyChangeSets.TryAdd(changeSetId, 0);
                if (!busy) return new(false,"This change set is being validated or applied.",[],0);
                if (changeSet.State != AgentChangeState.Submitted)
                    return new(false,changeSet.State == AgentChangeState.Stale ? "The project changed after this change set was started." : $"Only a Submitted change set can be applied; this one is {changeSet.State}.",[],0);
                var baseError=await _thread.InvokeAsync(()=>ApplyBaseError(changeSet));
                if(baseError is not null)return new(false,baseError,[],0);
                var report=changeSet.Validation;
                // The stored validation must be valid, error-free and timestamped, and made for
                // exactly the current operations.
                if(!report.IsValid || report.ErrorCount!=0 || report.ValidatedAtUtc==DateTimeOffset.MinValue || string.IsNullOrWhiteSpace(changeSet.ValidatedOperationsHash) || changeSet.ValidatedOperationsHash!=OperationsHash(changeSet))
                    return new(false,"The change set does not validate against its submitted operations. Validate the current draft and submit it again.",report.Diagnostics,0);
                if(changeSet.Operations.Count==0)return new(false,"An empty change set cannot be applied.",[],0);
                // The replay uses a copy decoded from the current JSON. If encoding that copy does
                // not give back the same JSON, the set is refused rather than replayed from a
                // lossy copy.
                var operations=JsonSerializer.Deserialize<List<AgentOperation>>(OperationsJson(changeSet),AgentOperationCodec.Options)!;
                if(JsonSerializer.Serialize(operations,AgentOperationCodec.Options)!=OperationsJson(changeSet))return new(false,"The operation payload could not be frozen without loss. It was not applied.",[],0);
                var studio=_studio()!;
                var projectDirectory=Path.GetDirectoryName(changeSet.ProjectPath)!;
                var snapshot=Path.Combine(_root,"snapshots",changeSet.Id);
                // If a snapshot directory with this id already exists, a GUID suffix is added so
                // the earlier snapshot is kept.
                if(Directory.Exists(snapshot))snapshot+="_"+Guid.NewGuid().ToString("N");
                operationToken.ThrowIfCancellationRequested();
                // The whole project directory is copied before any live change. This copy is what
                // Revert restores.
                CopyDirectory(projectDirectory,snapshot);
                _snapshots[changeSet.Id]=snapshot;
                var beforeReplay=BeforeApplyReplay;
                if(beforeReplay!=null)await beforeReplay(operationToken);
                // Runs on the Studio thread. The base state and operations hash are checked again
                // because the code above awaited.
                var replay=await _thread.InvokeAsync<(string? Error, long Revision)>(()=>{
                    operationToken.ThrowIfCancellationRequested();
                    var message=ApplyBaseError(changeSet);if(message is not null)return(message,studio.WorkspaceRevision);
                    if(OperationsHash(changeSet)!=changeSet.ValidatedOperationsHash)return("The reviewed operations changed before replay.",studio.WorkspaceRevision);
                    // Cancels the linked token when ProjectContextToken changes to a value that no
                    // longer matches this set.
                    boundStudio=studio;contextChanged=(_,args)=>{if(args.PropertyName==nameof(StudioViewModel.ProjectContextToken)&&ChangeSetContextError(changeSet)!=null)operationCancellation.Cancel();};
                    studio.PropertyChanged+=contextChanged;
                    var target=new LiveProjectEditTarget(studio);
                    foreach(var operation in operations)
                    {
                        // Each operation first checks cancellation and the context, so a reopen
                        // stops the replay between operations.
                        operationToken.ThrowIfCancellationRequested();
                        message=ChangeSetContextError(changeSet);if(message is not null)return(message,studio.WorkspaceRevision);
                        var revisionBefore=studio.WorkspaceRevision;
                        BeforeLiveOperation?.Invoke(applied);
                        // Set before TryApply, so an operation that throws still counts as touched
                        // and the set becomes ApplyFailed.
                        touched=true;
                        var succeeded=ProjectOperationApplier.TryApply(target,operation,out _,out _,out _,out message);
                        touched=touched||revisionBefore!=studio.WorkspaceRevision;
                        // Stops at the first failure. The operations already applied stay in the
                        // live model.
                        if(!succeeded)return($"Applying '{operation.Tool}' failed: {message}",studio.WorkspaceRevision);
                        applied++;
                    }
                    return(null,studio.WorkspaceRevision);
                });
                // When the error comes from the checks before replay, applied is 0 and touched is
                // false, so the set stays Submitted.
                if(replay.Error is not null)return ApplyFailure(changeSet,replay.Error,applied,touched);
                var saved=false;
                await _thread.InvokeAsync(async()=>{
                    // Saves only if the context is current and no edit happened since the replay,
                    // passing that revision to SaveForAgentAsync.
                    if(ChangeSetContextError(changeSet)==null&&studio.WorkspaceRevision==replay.Revision)saved=await studio.SaveForAgentAsync(replay.Revision,operationToken);
                });
                return await _thread.InvokeAsync(()=>{
                    // Success requires a save, an unchanged context and revision, and nothing left
                    // unsaved.
                    if(!saved||ChangeSetContextError(changeSet)!=null||studio.WorkspaceRevision!=replay.Revision||studio.HasUnsavedChanges)return ApplyFailure(changeSet,operationToken.IsCancellationRequested?"Apply was cancelled or the project context changed during persistence.":"The reviewed revision was not completely saved, or the project changed during Apply. "+studio.OutputText,applied,touched);
                    changeSet.State=AgentChangeState.Applied;changeSet.CompletedOperations=applied;changeSet.FailureReason=null;changeSet.ApplyDiagnostics=[];
                    changeSet.AppliedBy=string.IsNullOrWhiteSpace(appliedBy)?"engineer":appliedBy;changeSet.AppliedAtUtc=DateTimeOffset.UtcNow;
                    // Stores the content hashes of the saved project and of the snapshot. Revert
                    // later requires both to be unchanged.
                    _appliedStates[changeSet.Id]=new(changeSet,changeSet.SessionId,studio,studio.ProjectId,changeSet.ProjectPath,studio.ProjectContextToken,studio.WorkspaceRevision,ProjectContentRevision(projectDirectory),snapshot,ProjectContentRevision(snapshot));
                    var persisted=PersistReviewState(changeSet,out var persistenceError);
                    _reviews.Remove(changeSet.Id);
                    _drafts.Remove(changeSetId);
                    // The draft directory can no longer matter, so IO and access errors while
                    // deleting it are ignored after a successful apply.
                    try{DeleteDirectory(Path.Combine(_root,"drafts",changeSet.Id));}catch(Exception error) when(error is IOException or UnauthorizedAccessException){}
                    var diagnostics=report.Diagnostics;
                    // A failed write of the Applied state does not undo the apply. It is reported
                    // as a warning in the result, on the set and in Studio.
                    if(!persisted)
                    {
                        var message="The project was applied and saved, but its terminal review state could not be saved: "+persistenceError;
                        diagnostics=diagnostics.Append(new ProjectAgentDiagnostic("AGENT_REVIEW_STATE","Warning",message,null)).ToArray();
                        changeSet.ApplyDiagnostics=[new("AGENT_REVIEW_STATE","Warning",message,null)];
                        studio.ReportAgentPersistenceWarning(message);
                    }
                    return new ApplyAgentChangeSetResult(true,null,diagnostics,applied);
                });
            }
            catch(OperationCanceledException)
            {
                // Reached on caller cancellation or a context change detected by the handler.
                return ApplyFailure(changeSet,"Apply was cancelled.",applied,touched);
            }
            catch(Exception error)
            {
                return ApplyFailure(changeSet,"Apply failed: "+error.Message,applied,touched);
            }
        }
        finally
        {
            try
            {
                // The handler is removed on the Studio thread, the same thread where it was
                // attached.
                if(boundStudio!=null&&contextChanged!=null)await _thread.InvokeAsync(()=>{boundStudio!.PropertyChanged-=contextChanged;return true;});
            }
            finally
            {
                // The inner finally releases the busy mark and the gate even if detaching throws.
                if(busy)_busyChangeSets.TryRemove(changeSetId,out _);
                _operationGate.Release();
            }
        }
    }

    /// <summary>
    /// Returns false when the set is not Applied here. Other refusals throw. The snapshot is
    /// verified and loaded off the Studio thread, then the files are restored and the project
    /// adopted on it.
    /// </summary>
    public async Task<bool> RevertChangeSetAsync(string changeSetId, CancellationToken cancellationToken = default)
    {
        var changeSet = FindChangeSet(changeSetId);
        if (changeSet is null || changeSet.State != AgentChangeState.Applied || !_appliedStates.TryGetValue(changeSetId, out var applied)) return false;
        // Not wrapped in a catch, so cancellation while waiting throws to the caller.
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            await _thread.InvokeAsync(() => { EnsureRevertCurrent(changeSet, applied); return true; });
            var snapshotProject = Path.Combine(applied.Snapshot, Path.GetFileName(applied.ProjectPath));
            var snapshotRevision = ProjectContentRevision(applied.Snapshot);
            // The snapshot must hash exactly as it did at Apply time, so edits to it are detected
            // before anything is restored.
            if (snapshotRevision != applied.SnapshotRevision)
                throw new InvalidOperationException("The owned revert snapshot changed. The project was not changed.");
            // Proves the snapshot loads as a project with the same id before any live file is
            // touched.
            var loaded = await _projects.LoadAsync(snapshotProject, cancellationToken);
            if (!loaded.IsSuccess || loaded.Value!.Project.Id != applied.ProjectId)
                throw new InvalidOperationException("The revert snapshot is missing or invalid. The project was not changed.");
            if (snapshotRevision != ProjectContentRevision(applied.Snapshot))
                throw new InvalidOperationException("The revert snapshot changed during loading. The project was not changed.");
            var beforeCommit = BeforeRevertCommit;
            if (beforeCommit != null) await beforeCommit(cancellationToken);
            return await _thread.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Ownership, context, dirty state and content are checked again on the Studio
                // thread, right before the commit.
                EnsureRevertCurrent(changeSet, applied);
                if (snapshotRevision != ProjectContentRevision(applied.Snapshot))
                    throw new InvalidOperationException("The revert snapshot changed during preparation. The project was not changed.");
                // Writes the snapshot's files over the project directory and deletes files it
                // lacks. The adopt callback reloads the restored project and hands it to Studio.
                // If adoption throws, the file changes are rolled back.
                RestoreDirectory(applied.Snapshot, Path.GetDirectoryName(applied.ProjectPath)!, cancellationToken, RestoreFileCommitted, () =>
                {
                    BeforeRestoreAdoption?.Invoke();
                    // Blocks on a thread-pool load while inside the Studio-thread callback.
                    var restored = Task.Run(() => _projects.LoadAsync(applied.ProjectPath, default)).GetAwaiter().GetResult();
                    if (!restored.IsSuccess) throw new InvalidOperationException("The restored project could not be loaded; inspect the retained snapshot.");
                    applied.Studio.AcceptAgentRestoredWorkspace(restored.Value!);
                });
                // The Reverted state is set in memory only. Removing the applied state makes a
                // second revert return false. The snapshot directory stays on disk.
                changeSet.State = AgentChangeState.Reverted;
                _appliedStates.Remove(changeSetId);
                _snapshots.Remove(changeSetId);
                return true;
            });
        }
        finally { _operationGate.Release(); }
    }

    public async Task<AgentBuildResult> BuildAsync(string? changeSetId, CancellationToken cancellationToken = default)
    {
        // An id that names no live draft falls back to a live build of the open project.
        if (changeSetId is { Length: > 0 } && !_drafts.ContainsKey(changeSetId)) changeSetId = null;
        if (!string.IsNullOrWhiteSpace(changeSetId))
        {
            if(!_drafts.TryGetValue(changeSetId,out var draft))
                return new(false,null,null,Array.Empty<ProjectAgentDiagnostic>(),true);
            // The draft build refuses a set whose project context changed, and claims the busy
            // mark like validation does.
            var changeSet=FindChangeSet(changeSetId); var message=ChangeSetContextError(changeSet!); 
            if(message!=null)return new(false,null,null,[new("AGENT_CONTEXT","Error",message,null)],true);
            if(!_busyChangeSets.TryAdd(changeSetId,0))return new(false,null,null,[new("AGENT_BUSY","Error","This draft is being validated or applied.",null)],true);
            try
            {
                // Saves the draft and compiles into the same package path used by validation. Only
                // structured diagnostics are mapped here. Exceptions propagate to the caller, and
                // the finally still clears the busy mark.
                await draft.SaveAsync(cancellationToken);
                var draftPackage=Path.Combine(_root,"packages",changeSetId+".metapkg");
                Directory.CreateDirectory(Path.GetDirectoryName(draftPackage)!);
                var result=await new DrareTor.ProjectCompiler.ProjectCompiler().CompileAsync(draft.ProjectPath,draftPackage);
                var diagnostics=result.StructuredDiagnostics.Select(Map).ToArray();
                return new(result.IsSuccess,result.IsSuccess?draftPackage:null,result.IsSuccess?Sha256File(draftPackage):null,diagnostics,true);
            }
            finally{_busyChangeSets.TryRemove(changeSetId,out _);}
        }
        return await BuildLiveAsync(cancellationToken);
    }

    /// <summary>
    /// Uses structured diagnostics, then the non-blank plain messages of a failed compile. If both
    /// are empty, it adds a generic BUILD001 error, so a failure is never silent.
    /// </summary>
    private static IReadOnlyList<ProjectAgentDiagnostic> DescribeCompilation(ProjectCompileResult result)
    {
        var diagnostics = result.StructuredDiagnostics.Select(Map).ToList();
        if (diagnostics.Count == 0 && !result.IsSuccess)
            diagnostics.AddRange(result.Diagnostics.Where(static message => !string.IsNullOrWhiteSpace(message))
                .Select(static message => new ProjectAgentDiagnostic("BUILD001", "Error", message, null)));
        if (diagnostics.Count == 0 && !result.IsSuccess)
            diagnostics.Add(new ProjectAgentDiagnostic("BUILD001", "Error", "The compiler reported a failure without a message.", null));
        return diagnostics;
    }

    /// <summary>
    /// The severity enum name becomes the string, which is why other code compares against "Error".
    /// </summary>
    public static ProjectAgentDiagnostic Map(ModelDiagnostic diagnostic) => new(diagnostic.Code, diagnostic.Severity.ToString(), diagnostic.Message, null);
    public static ProjectAgentDiagnostic Map(ProjectFileDiagnostic diagnostic) => new(diagnostic.Code, diagnostic.Severity.ToString(), diagnostic.Message, null);

    /// <summary>
    /// Streams the file and returns lower-case hex SHA-256.
    /// </summary>
    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// ContentRevision hashes the project directory after the applied save, and SnapshotRevision
    /// hashes the snapshot. Studio, ContextToken and WorkspaceRevision tie Revert to the same
    /// opening.
    /// </summary>
    private sealed record AppliedState(AgentChangeSet ChangeSet, string SessionId, StudioViewModel Studio, string ProjectId, string ProjectPath, string ContextToken, long WorkspaceRevision, string ContentRevision, string Snapshot, string SnapshotRevision);

    /// <summary>
    /// Copies files recursively and overwrites existing ones. Files already in the destination are
    /// left alone, and empty subdirectories are not copied.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// With keepRoot, the directory is recreated empty after deletion.
    /// </summary>
    private static void DeleteDirectory(string path, bool keepRoot = false)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
        if (keepRoot) Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Optional hook awaited after the snapshot is taken and before the live replay.
    /// </summary>
    internal Func<CancellationToken, Task>? BeforeApplyReplay { get; set; }
    /// <summary>
    /// Optional hook awaited after the validation report is built and before the stale check.
    /// </summary>
    internal Func<CancellationToken, Task>? BeforeValidationPublish { get; set; }
    /// <summary>
    /// Receives the number of operations applied so far, just before each live operation.
    /// </summary>
    internal Action<int>? BeforeLiveOperation { get; set; }
    /// <summary>
    /// Optional hook awaited after the snapshot is verified and before the commit on the Studio
    /// thread.
    /// </summary>
    internal Func<CancellationToken, Task>? BeforeRevertCommit { get; set; }
    /// <summary>
    /// Receives the running count of restored files.
    /// </summary>
    internal Action<int>? RestoreFileCommitted { get; set; }
    /// <summary>
    /// Runs before the restored project is reloaded for adoption.
    /// </summary>
    internal Action? BeforeRestoreAdoption { get; set; }
    /// <summary>
    /// Returns an error when no project is open, the session is blank, or the project id, context
    /// token or path (case-insensitive) differ. Revisions are not compared here.
    /// </summary>
    private string? ChangeSetContextError(AgentChangeSet changeSet)
    {
        var studio = _studio();
        if (studio is null || !studio.IsProjectOpen || changeSet.ProjectId != studio.ProjectId || string.IsNullOrWhiteSpace(changeSet.SessionId) || changeSet.ProjectContextToken != studio.ProjectContextToken ||
            !string.Equals(changeSet.ProjectPath, studio.ProjectFilePath, StringComparison.OrdinalIgnoreCase))
            return "The project context changed after this change set was started. It does not belong to this project opening.";
        return null;
    }

    /// <summary>
    /// Checks the context, then unsaved or XML-draft state, then the base revision and the content
    /// token. The token read hashes the whole project directory.
    /// </summary>
    private string? ApplyBaseError(AgentChangeSet changeSet)
    {
        var contextError = ChangeSetContextError(changeSet);
        if (contextError != null) return contextError;
        var studio = _studio()!;
        if (studio.HasUnsavedChanges || studio.Documents.Any(document => document.HasUnacceptedXmlChanges))
            return "Studio has unsaved changes or an unaccepted XML draft. Resolve and save them before creating a new change set.";
        if (studio.WorkspaceRevision != changeSet.BaseWorkspaceRevision || changeSet.RevisionToken != RevisionToken)
            return "The project changed after this change set was started; it was not applied.";
        return null;
    }

    /// <summary>
    /// The same codec options are used for the hash and for the frozen copy in Apply, so identical
    /// operation lists always give the same JSON.
    /// </summary>
    private static string OperationsJson(AgentChangeSet changeSet) => System.Text.Json.JsonSerializer.Serialize(changeSet.Operations, AgentOperationCodec.Options);
    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 JSON. It is only compared with other values from this
    /// method.
    /// </summary>
    private static string OperationsHash(AgentChangeSet changeSet) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(OperationsJson(changeSet))));

    /// <summary>
    /// Requires the "cs_" prefix followed only by ASCII letters, digits and underscores. For
    /// example, "cs_../x" fails on '.' and '/'.
    /// </summary>
    private static bool SafeChangeSetId(string id) => id.StartsWith("cs_", StringComparison.Ordinal) && id.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');

    /// <summary>
    /// Stores the set with its project id, path, token and the current UTC time.
    /// </summary>
    private bool PersistReviewState(AgentChangeSet changeSet, out string? error)
    {
        return _reviews.Save(new(changeSet.ProjectId, changeSet.ProjectPath, changeSet.RevisionToken, DateTimeOffset.UtcNow, changeSet), out error);
    }

    /// <summary>
    /// When an operation ran or the replay began, the set becomes ApplyFailed with the count and
    /// the recovery advice, and is stored. Example: a failure on the third operation gives applied
    /// 2 and " 2 operation(s) completed". Otherwise the state is unchanged and the set's existing
    /// ApplyDiagnostics are returned.
    /// </summary>
    private ApplyAgentChangeSetResult ApplyFailure(AgentChangeSet changeSet, string error, int applied, bool touched = false)
    {
        if (applied > 0 | touched) { changeSet.State = AgentChangeState.ApplyFailed; error += $" {applied} operation(s) completed; live replay may be partial. No automatic restore was performed; inspect dirty state, Undo and the retained snapshot before recovery."; changeSet.FailureReason = error; changeSet.CompletedOperations = applied; changeSet.ApplyDiagnostics = [new ProjectAgentDiagnostic("AGENT_APPLY_FAILED", "Error", error,null)];
            if (!PersistReviewState(changeSet, out var persistenceError)) { error += " The failed review state could not be saved: " + persistenceError; changeSet.FailureReason = error; changeSet.ApplyDiagnostics = [new ProjectAgentDiagnostic("AGENT_APPLY_FAILED", "Error", error,null)]; } }
        return new(false, error, changeSet.ApplyDiagnostics, applied);
    }

    /// <summary>
    /// Throws unless this exact set owns the applied state, the same Studio opening is current and
    /// clean, and both the workspace revision and the directory hash still equal their values from
    /// after the Apply.
    /// </summary>
    private void EnsureRevertCurrent(AgentChangeSet changeSet, AppliedState applied)
    {
        var studio = _studio();
        if (!ReferenceEquals(applied.ChangeSet, changeSet) || applied.SessionId != changeSet.SessionId || changeSet.ProjectId != applied.ProjectId || changeSet.State != AgentChangeState.Applied)
            throw new InvalidOperationException("This change set does not own an applied snapshot in this service.");
        if (!ReferenceEquals(studio, applied.Studio) || studio == null || !studio.IsProjectOpen || studio.ProjectId != applied.ProjectId || studio.ProjectContextToken != applied.ContextToken || !string.Equals(studio.ProjectFilePath, applied.ProjectPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The project context changed after Apply. Revert was refused; reopenings are new sessions.");
        if (studio.HasUnsavedChanges || studio.Documents.Any(document => document.HasUnacceptedXmlChanges))
            throw new InvalidOperationException("The project has unsaved changes or an XML draft. Revert would discard them and was refused.");
        if (studio.WorkspaceRevision != applied.WorkspaceRevision || ProjectContentRevision(studio.ProjectDirectory) != applied.ContentRevision)
            throw new InvalidOperationException("The project has later changes after Apply. Revert was refused to preserve them.");
        if (!Directory.Exists(applied.Snapshot)) throw new InvalidOperationException("The revert snapshot is missing. The project was not changed.");
    }

    /// <summary>
    /// Sorts all file paths ordinally and appends relative path, ':', the file's SHA-256 and ';'
    /// for each file. It then hashes the result, so any added, removed, renamed or edited file
    /// changes the value. Example: files a.txt and b/c.txt give "a.txt:H1;b/c.txt:H2;" before the
    /// final hash.
    /// </summary>
    private static string ProjectContentRevision(string directory)
    {
        var builder = new StringBuilder();
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).OrderBy(static path => path, StringComparer.Ordinal))
            builder.Append(Path.GetRelativePath(directory, file)).Append(':').Append(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))).Append(';');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>
    /// Holds both the original and the snapshot files in memory. It applies changes file by file in
    /// ordinal order, then adopts. Any failure, including in adopt, rolls the committed files back
    /// in reverse order from the original bytes.
    /// </summary>
    private static void RestoreDirectory(string snapshot, string destination, CancellationToken cancellationToken = default, Action<int>? fileCommitted = null, Action? adopt=null)
    {
        if (!Directory.Exists(snapshot)) throw new InvalidOperationException("The restore snapshot is missing.");
        var original = ReadFiles(destination);
        var restored = ReadFiles(snapshot);
        var committed = new List<string>();
        try
        {
            // Uses the union of both file sets, so files that exist only in the project are
            // visited and deleted.
            foreach (var relative in original.Keys.Union(restored.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(static path => path, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (restored.TryGetValue(relative, out var bytes)) WriteFileAtomically(Path.Combine(destination, relative), bytes);
                else File.Delete(Path.Combine(destination, relative));
                // Only files in this list are rolled back. Files never reached keep their current
                // content.
                committed.Add(relative);
                fileCommitted?.Invoke(committed.Count);
            }
            cancellationToken.ThrowIfCancellationRequested();
            adopt?.Invoke();
        }
        catch (Exception error)
        {
            var rollbackErrors = new List<Exception>();
            foreach (var relative in committed.AsEnumerable().Reverse())
            {
                try
                {
                    if (original.TryGetValue(relative, out var bytes)) WriteFileAtomically(Path.Combine(destination, relative), bytes);
                    else File.Delete(Path.Combine(destination, relative));
                }
                catch (Exception rollbackError) { rollbackErrors.Add(rollbackError); }
            }
            // If the rollback fails, the original error and the rollback errors are combined.
            // Otherwise the original exception is rethrown unchanged.
            if (rollbackErrors.Count > 0)
                throw new AggregateException("Restore failed and file rollback is incomplete. The live model and snapshots were retained; manual recovery is required.", new[] { error }.Concat(rollbackErrors));
            throw;
        }
    }

    /// <summary>
    /// Maps relative path to bytes with case-insensitive keys. Two files whose paths differ only by
    /// case make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, byte[]> ReadFiles(string directory) =>
        Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).ToDictionary(file => Path.GetRelativePath(directory, file), File.ReadAllBytes, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then moves it over the target.
    /// The finally removes the temporary file whenever the move did not happen.
    /// </summary>
    private static void WriteFileAtomically(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
