/*
 * RuntimeCoreEnvironment gives each test its own temporary directory holding a SQLite runtime.db
 * and a command audit that writes fallback logs under "logs". It also makes tag descriptors, a
 * TagEngine, command contexts and chronological status lists, and deletes everything on Dispose.
 * The tests check simulator writes and rejected writes with their audit status chains, forces with
 * release and expiry, and limit and quality alarms with one-time acknowledgement. They also check
 * persistent HMI variables, ordered value-hub change delivery, audit fallback with replay and
 * reconciliation, and history retention.
 */
using System.Text.Json;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.Runtime.Core;
using DrareTor.Security;
using Microsoft.Data.Sqlite;

namespace DrareTor.Tests;

/// <summary>A data directory with runtime.db and the command audit, as RuntimeHost wires them.</summary>
internal sealed class RuntimeCoreEnvironment : IDisposable
{
    public RuntimeCoreEnvironment()
    {
        // CreateTempSubdirectory gives each instance a fresh directory, so tests never share a
        // database or a fallback file.
        Directory = System.IO.Directory.CreateTempSubdirectory("draretor-core-").FullName;
        Store = new SqliteRuntimeStore(Path.Combine(Directory, "runtime.db"));
        Audit = new CommandAuditService(Store, Path.Combine(Directory, "logs"));
    }

    public string Directory { get; }
    public SqliteRuntimeStore Store { get; }
    public CommandAuditService Audit { get; }
    /// <summary>
    /// This identity is fixed for every context and engine. The reconcile test derives a second
    /// instance id from it with a with-expression.
    /// </summary>
    public RuntimeAuditIdentity Identity { get; } = new("instance-1", "1.0", "plant", "sha", "1.0");

    /// <summary>
    /// Tags are writable unless stated otherwise. The low and high values are the limits
    /// AlarmEngine checks, and the test value is what the simulator publishes on start.
    /// </summary>
    public static RuntimeTagDescriptor Tag(string id, TagDataType type, string? testValue, bool writable = true,
        double? low = null, double? high = null)
        => new(id, type, string.Empty, null, testValue, writable, low, high, TagProtocol.Simulator, 1000, true, 1, 0,
            null, id, string.Empty, null);

    /// <summary>
    /// The engine audits through the shared Audit, so tag writes and forces land in the same Store
    /// that StatusesAsync reads.
    /// </summary>
    public TagEngine Engine(params RuntimeTagDescriptor[] tags) => new(tags, new SecurityAuthorizer(), Audit, Identity);

    /// <summary>
    /// Every context uses the local console principal, whose name later appears as the force user
    /// "local console".
    /// </summary>
    public CommandContext Context(CommandKind kind, string resourceId)
        => new CommandContextFactory(Audit, Identity).For(kind, SecurityPrincipal.LocalConsole(), resourceId);

    /// <summary>
    /// ReadCommandsAsync returns the newest record first, as the direct read in the reconcile test
    /// shows. Reversing that order gives statuses in the order they were recorded.
    /// </summary>
    public async Task<CommandStatus[]> StatusesAsync(string operationId)
        => (await Store.ReadCommandsAsync(new CommandAuditQuery(OperationId: operationId))).Reverse().Select(item => item.Status).ToArray();

    public void Dispose()
    {
        // Pooled SQLite connections can keep runtime.db open, which would make the recursive
        // delete fail.
        SqliteConnection.ClearAllPools();
        System.IO.Directory.Delete(Directory, recursive: true);
    }
}

public sealed class RuntimeCoreTests
{
    /// <summary>
    /// Clone gives an element that does not depend on the parsed document.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    [Fact]
    public async Task SimulatorTagStartsAtItsTestValueAndAnAuditedWriteChangesIt()
    {
        using var env = new RuntimeCoreEnvironment();
        TagEngine tags = env.Engine(RuntimeCoreEnvironment.Tag("Pump.Speed", TagDataType.Double, "12.5"));
        await new SimulatorProtocolDriver(tags).StartAsync();
        Assert.True(tags.TryGet("Pump.Speed", out TagSample initial));
        Assert.Equal((12.5, TagQuality.Good), (initial.Value, initial.Quality));

        CommandContext write = env.Context(CommandKind.TagWrite, "Pump.Speed");
        TagWriteResult result = await new RuntimeCommandService(tags, []).WriteAsync(write, Json("40"));

        Assert.True(result.Success, result.Error);
        Assert.True(tags.TryGet("Pump.Speed", out TagSample written));
        Assert.Equal(40d, written.Value);
        // A successful write records four statuses, in this order, under a single operation id.
        Assert.Equal(
            [CommandStatus.Requested, CommandStatus.Authorized, CommandStatus.Dispatched, CommandStatus.Confirmed],
            await env.StatusesAsync(write.OperationId));
    }

    /// <summary>
    /// All three cases write the string "fast". The read-only and missing tags fail before
    /// conversion, and only Pump.Speed reaches the point where the value cannot be turned into a
    /// double.
    /// </summary>
    [Theory]
    [InlineData("Pump.Hours", "read-only")]
    [InlineData("Pump.Missing", "does not exist")]
    [InlineData("Pump.Speed", "cannot be converted")]
    public async Task AWriteThatCannotBeAppliedIsRejectedAndAudited(string tagId, string reason)
    {
        using var env = new RuntimeCoreEnvironment();
        TagEngine tags = env.Engine(
            RuntimeCoreEnvironment.Tag("Pump.Speed", TagDataType.Double, "12.5"),
            RuntimeCoreEnvironment.Tag("Pump.Hours", TagDataType.Integer, "7", writable: false));
        await new SimulatorProtocolDriver(tags).StartAsync();

        CommandContext write = env.Context(CommandKind.TagWrite, tagId);
        TagWriteResult result = await new RuntimeCommandService(tags, []).WriteAsync(write, Json("\"fast\""));

        Assert.False(result.Success);
        Assert.Contains(reason, result.Error);
        Assert.Equal(CommandStatus.Rejected, (await env.StatusesAsync(write.OperationId)).Last());
        // Both tags still show their starting values, so a rejected write leaves nothing changed.
        Assert.Equal(["7", "12.5"], tags.Snapshot().Select(item => item.DisplayValue));
    }

    [Fact]
    public async Task AForceOverridesTheValueUntilReleasedOrExpired()
    {
        using var env = new RuntimeCoreEnvironment();
        TagEngine tags = env.Engine(RuntimeCoreEnvironment.Tag("Valve.Position", TagDataType.Integer, "10"));
        await new SimulatorProtocolDriver(tags).StartAsync();

        Assert.True((await tags.ForceAsync(env.Context(CommandKind.Force, "Valve.Position"), Json("99"), null)).Success);
        // The value 20 is published while the force is active. It stays hidden behind 99 but
        // becomes the visible value after release.
        tags.Publish("Valve.Position", 20L, TagQuality.Good);
        Assert.True(tags.TryGetState("Valve.Position", out RuntimeTagState forced));
        Assert.Equal((99L, true, "local console"), (forced.Value, forced.IsForced, forced.ForceUser));

        CommandContext release = env.Context(CommandKind.ReleaseForce, "Valve.Position");
        Assert.True((await tags.ReleaseForceAsync(release)).Success);
        Assert.True(tags.TryGet("Valve.Position", out TagSample released));
        Assert.Equal((20L, false), (released.Value, released.IsForced));
        Assert.Equal(CommandStatus.Confirmed, (await env.StatusesAsync(release.OperationId)).Last());

        // The force expires after 50 ms. The 150 ms wait leaves a margin for the expiry to be
        // applied.
        await tags.ForceAsync(env.Context(CommandKind.Force, "Valve.Position"), Json("55"), TimeSpan.FromMilliseconds(50));
        await Task.Delay(150);
        Assert.True(tags.TryGet("Valve.Position", out TagSample expired));
        Assert.Equal((20L, false), (expired.Value, expired.IsForced));
        // Once the force has expired there is nothing left to release, so a release is refused.
        Assert.False((await tags.ReleaseForceAsync(env.Context(CommandKind.ReleaseForce, "Valve.Position"))).Success);
    }

    [Fact]
    public async Task AReleasedForceClearsItsAlarmAfterTheForceRaisedIt()
    {
        using var env = new RuntimeCoreEnvironment();
        // Forcing 95 exceeds the high limit of 90 and raises the alarm. Releasing goes back to the
        // underlying 50 and clears it.
        TagEngine tags = env.Engine(RuntimeCoreEnvironment.Tag("Tank.Level", TagDataType.Double, "50", high: 90));
        await new SimulatorProtocolDriver(tags).StartAsync();
        using var alarms = new AlarmEngine(tags);

        await tags.ForceAsync(env.Context(CommandKind.Force, "Tank.Level"), Json("95"), null);
        await tags.ReleaseForceAsync(env.Context(CommandKind.ReleaseForce, "Tank.Level"));
        AlarmState alarm = Assert.Single(alarms.Snapshot());
        Assert.False(alarm.IsActive);
        // The message shows both timestamps in round-trip format if the clear time comes before
        // the activation time.
        Assert.True(alarm.ClearedAtUtc >= alarm.ActivatedAtUtc, $"{alarm.ClearedAtUtc:O} < {alarm.ActivatedAtUtc:O}");
    }

    [Fact]
    public async Task AlarmsFollowLimitsAndQualityAndAreAcknowledgedOnce()
    {
        using var env = new RuntimeCoreEnvironment();
        TagEngine tags = env.Engine(RuntimeCoreEnvironment.Tag("Tank.Level", TagDataType.Double, "50", low: 10, high: 90));
        await new SimulatorProtocolDriver(tags).StartAsync();
        using var alarms = new AlarmEngine(tags);
        // Order() sorts the ids so the assertions do not depend on snapshot order.
        string[] Active() => alarms.Snapshot(activeOnly: true).Select(alarm => alarm.Id).Order().ToArray();

        tags.Publish("Tank.Level", 95d, TagQuality.Good);
        Assert.Equal(["Tank.Level:High"], Active());
        tags.Publish("Tank.Level", 5d, TagQuality.Good);
        Assert.Equal(["Tank.Level:Low"], Active());
        // The value stays at 5 while quality turns Bad. BadQuality is added and Low stays active.
        tags.Publish("Tank.Level", 5d, TagQuality.Bad, "No answer");
        Assert.Equal(["Tank.Level:BadQuality", "Tank.Level:Low"], Active());

        CommandContext first = env.Context(CommandKind.AlarmAcknowledge, "Tank.Level:Low");
        Assert.Equal(AlarmAcknowledgeOutcome.Acknowledged, await alarms.AcknowledgeAsync(first, "Tank.Level:Low"));
        Assert.Equal(CommandStatus.Confirmed, (await env.StatusesAsync(first.OperationId)).Last());
        CommandContext second = env.Context(CommandKind.AlarmAcknowledge, "Tank.Level:Low");
        // A second acknowledgement of the same alarm is audited as Rejected, not Confirmed.
        Assert.Equal(AlarmAcknowledgeOutcome.AlreadyAcknowledged, await alarms.AcknowledgeAsync(second, "Tank.Level:Low"));
        Assert.Equal(CommandStatus.Rejected, (await env.StatusesAsync(second.OperationId)).Last());
        Assert.Equal(AlarmAcknowledgeOutcome.NotFound,
            await alarms.AcknowledgeAsync(env.Context(CommandKind.AlarmAcknowledge, "Tank.Level:High2"), "Tank.Level:High2"));
    }

    [Fact]
    public async Task APersistentHmiVariableSurvivesANewStoreOnTheSameDatabase()
    {
        using var env = new RuntimeCoreEnvironment();
        RuntimeHmiVariableDescriptor[] definitions =
            [new("Recipe", "Recipe", HmiVariableType.Integer, "1", true, HmiVariableScope.Project)];
        var first = new HmiVariableStore(definitions, env.Store);
        await first.InitializeAsync();
        Assert.True((await first.SetAsync(env.Context(CommandKind.HmiVariableWrite, "Recipe"), Json("42"))).Success);

        // A new SqliteRuntimeStore on the same path stands in for a restart. InitializeAsync is
        // expected to return 1 here, matching the one value that was stored.
        var second = new HmiVariableStore(definitions, new SqliteRuntimeStore(env.Store.DatabasePath));
        Assert.Equal(1, await second.InitializeAsync());
        Assert.True(second.TryGet("Recipe", out RuntimeHmiVariableValue restored));
        Assert.Equal(42L, restored.Value);
    }

    [Fact]
    public async Task TheValueHubPublishesChangesInSequenceAndSnapshotsTagsAndVariables()
    {
        using var env = new RuntimeCoreEnvironment();
        TagEngine tags = env.Engine(RuntimeCoreEnvironment.Tag("Pump.Speed", TagDataType.Double, "1"));
        var variables = new HmiVariableStore(
            [new RuntimeHmiVariableDescriptor("Mode", "Mode", HmiVariableType.String, "Manual", false, HmiVariableScope.Project)], env.Store);
        using var hub = new RuntimeValueHub(tags, variables, "plant", DateTimeOffset.UtcNow, "1.0", () => 0);

        RuntimeValueSnapshot snapshot = hub.Capture();
        Assert.Contains(snapshot.Values, value => value is { Kind: RuntimeValueKind.DeviceTag, Id: "Pump.Speed" });
        Assert.Contains(snapshot.Values, value => value is { Kind: RuntimeValueKind.LocalVariable, Id: "Mode", DisplayValue: "Manual" });
        Assert.Contains(snapshot.Values, value => value is { Kind: RuntimeValueKind.SystemVariable, Id: SystemVariableCatalog.ProjectId });

        using RuntimeValueSubscription subscription = hub.Subscribe(16);
        tags.Publish("Pump.Speed", 2d, TagQuality.Good);
        // Two publishes of the same tag are expected to reach the subscriber as one change
        // carrying the latest value, 3.
        tags.Publish("Pump.Speed", 3d, TagQuality.Good);
        await variables.SetAsync(env.Context(CommandKind.HmiVariableWrite, "Mode"), Json("\"Auto\""));
        await subscription.WaitForValuesAsync();

        // System variables are filtered out so that only the tag and variable changes are
        // compared.
        RuntimeValue[] changed = subscription.Dequeue().Where(value => value.Kind != RuntimeValueKind.SystemVariable).ToArray();
        Assert.Equal(["Pump.Speed=3", "Mode=Auto"], changed.Select(value => $"{value.Id}={value.DisplayValue}"));
        // Sequences grow across the snapshot and each later change, so a client can order updates
        // after its snapshot.
        Assert.True(changed[0].Sequence > snapshot.Sequence && changed[1].Sequence > changed[0].Sequence);
    }

    [Fact]
    public async Task AuditGoesToTheFallbackFileWhileTheDatabaseIsUnavailableAndIsReconciledLater()
    {
        using var env = new RuntimeCoreEnvironment();
        string databasePath = Path.Combine(env.Directory, "data", "runtime.db");
        // A directory at the database path stops SQLite from opening it as a file, which forces
        // the audit onto its fallback file.
        Directory.CreateDirectory(databasePath);
        var store = new SqliteRuntimeStore(databasePath);
        var audit = new CommandAuditService(store, Path.Combine(env.Directory, "data", "logs"));
        CommandContext context = new CommandContextFactory(audit, env.Identity)
            .For(CommandKind.TagWrite, SecurityPrincipal.LocalConsole(), "Pump.Speed");

        // Begin writes two steps, Requested and Authorized, so the fallback counter is 2.
        Assert.True((await audit.BeginAsync(context, "5")).WriteAheadRecorded);
        Assert.Equal(2, audit.FallbackWrites);
        Assert.True(File.Exists(audit.FallbackPath));

        // Removing the directory lets the store create the database, so the two fallback steps can
        // be replayed into it.
        Directory.Delete(databasePath);
        Assert.Equal(2, await audit.ReplayFallbackAsync());
        // The replayed operation never finished, so reconciliation records one Interrupted step
        // under the new instance id.
        Assert.Equal(1, await audit.ReconcileAsync(env.Identity with { InstanceId = "instance-2" }));
        IReadOnlyList<CommandAuditRecord> records = await store.ReadCommandsAsync(new CommandAuditQuery(OperationId: context.OperationId));
        Assert.Equal([CommandStatus.Interrupted, CommandStatus.Authorized, CommandStatus.Requested], records.Select(item => item.Status));
        Assert.Equal("instance-2", records[0].RuntimeInstanceId);
        Assert.False(File.Exists(audit.FallbackPath));
        // A second reconcile finds no unfinished operation and records nothing.
        Assert.Equal(0, await audit.ReconcileAsync(env.Identity));
    }

    [Fact]
    public async Task AnUnreadableFallbackLineStaysButReplayedStepsAreNotReplayedAgain()
    {
        using var env = new RuntimeCoreEnvironment();
        string databasePath = Path.Combine(env.Directory, "data", "runtime.db");
        Directory.CreateDirectory(databasePath);
        var audit = new CommandAuditService(new SqliteRuntimeStore(databasePath), Path.Combine(env.Directory, "data", "logs"));
        await audit.BeginAsync(new CommandContextFactory(audit, env.Identity)
            .For(CommandKind.TagWrite, SecurityPrincipal.LocalConsole(), "Pump.Speed"), "5");
        // A half-written JSON line is appended after the two good steps.
        File.AppendAllText(audit.FallbackPath, "{\"half-written" + Environment.NewLine);

        Directory.Delete(databasePath);
        Assert.Equal(2, await audit.ReplayFallbackAsync());
        // Replayed lines are removed from the file. Only the unreadable line stays, so a second
        // replay finds nothing to add.
        Assert.Equal(0, await audit.ReplayFallbackAsync());
        Assert.Equal(["{\"half-written"], File.ReadAllLines(audit.FallbackPath));
    }

    [Fact]
    public async Task StorageRetentionRemovesHistoryOlderThanTheConfiguredDays()
    {
        using var env = new RuntimeCoreEnvironment();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // One record is three days old and one is a minute old. Only the first is older than the
        // two-day window.
        await env.Store.AppendHistoryAsync(
        [
            new HistoryRecord(now.AddDays(-3), "Pump.Speed", "10", TagQuality.Good, null),
            new HistoryRecord(now.AddMinutes(-1), "Pump.Speed", "20", TagQuality.Good, null),
        ]);
        // DeleteBatchPauseMs of 0 removes the pause between delete batches so the pass finishes at
        // once.
        var options = new DrareTor.Runtime.StorageOptions { HistorianDays = 2, DataDirectory = env.Directory, DeleteBatchPauseMs = 0 };
        var monitor = new DrareTor.Runtime.StorageMonitor(options, env.Store, new FileSystemStorageProbe(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<DrareTor.Runtime.StorageMonitor>.Instance);

        await monitor.RunPassAsync(runRetention: true);

        Assert.Equal(["20"], (await env.Store.ReadHistoryAsync("Pump.Speed", null, 10)).Select(item => item.Value));
        Assert.Equal(1, monitor.DeletedRows);
    }
}
