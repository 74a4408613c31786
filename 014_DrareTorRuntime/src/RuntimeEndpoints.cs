/*
 * Registers the runtime's HTTP surface on an ASP.NET Core WebApplication: the viewer page and
 * health probe, an internal shutdown hook, read routes for manifest, assets, tags, values, alarms,
 * audit and history, write routes for commands, forces, alarm acknowledgement and HMI actions,
 * Server-Sent Event streams, and login, session and user administration. Most routes attach a
 * RuntimePermission through RequirePermission, and a few are marked AllowAnonymous. Injected
 * services supply the data, and private helpers filter it by the caller's resource scope before it
 * is written as JSON or as SSE frames. Each write route follows one pattern: it builds a command
 * context with CommandContextFactory.For, calls the owning service, and maps the outcome or a
 * SecurityDeniedException to a status code that carries the operation id.
 */
using System.Text.Json;
using DrareTor.ProjectPackaging;
using DrareTor.Rendering.Core;
using DrareTor.Runtime.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using DrareTor.Security;

namespace DrareTor.Runtime;
/// <summary>
/// Static holder for the route mapping extension and the helpers the route handlers share; it keeps
/// no state beyond the header name constant.
/// </summary>
public static class RuntimeEndpoints
{
    /// <summary>
    /// Response header that carries a RuntimeValueHub sequence number, formatted with the invariant
    /// culture. The values snapshot, the values stream and the screen and faceplate routes each
    /// write it before any body bytes.
    /// </summary>
    private const string ValueSequenceHeader = "X-DrareTor-Value-Sequence";

    /// <summary>
    /// Extension entry point. It maps the authentication routes first, then the runtime routes,
    /// then the security administration routes, and returns the same app so calls can be chained.
    /// </summary>
    public static WebApplication MapRuntimeEndpoints(this WebApplication app)
    {
        // Login, logout, session and console-link routes are registered before everything else.
        MapAuthEndpoints(app);

        // The viewer HTML is rebuilt from the runtime package on every request and is served
        // without authentication.
        app.MapGet("/", (RuntimePackage runtimePackage) => Results.Content(
            ViewerContent.Build(runtimePackage),
            "text/html")).AllowAnonymous();

        // Anonymous liveness probe. Status is the constant "Healthy" whenever the process answers,
        // and the project id, content hash and process id identify which package and process
        // replied.
        app.MapGet("/health", (RuntimePackage runtimePackage) => Results.Ok(new
        {
            status = "Healthy",
            project = runtimePackage.Manifest.ProjectId,
            hash = runtimePackage.Manifest.ContentSha256,
            processId = Environment.ProcessId
        })).AllowAnonymous();

        // The supervisor uses this endpoint for the graceful stop path. It is
        // available only when an internal token exists, and only that token can
        // request it.
        app.MapPost("/api/internal/shutdown", (HttpContext context, IHostApplicationLifetime lifetime) =>
        {
            // A null token means internal control is off for this process.
            var expected = RuntimeInternalControl.ReadToken();
            if (expected is null)
            {
                // 404 rather than 401, so a runtime without an internal token reports the route as
                // absent.
                return Results.NotFound();
            }

            // IsAuthorized compares the request's credential against the expected token; any
            // mismatch ends here with 401.
            if (!RuntimeInternalControl.IsAuthorized(context, expected))
            {
                return Results.Unauthorized();
            }

            // The stop runs on a detached task after a 100 ms delay, so the 202 is returned before
            // StopApplication starts the host's shutdown. The task is never awaited and its result
            // is discarded.
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                lifetime.StopApplication();
            });
            return Results.Accepted();
        }).AllowAnonymous();

        // Returns the package manifest object as-is, serialized by the framework's JSON settings.
        app.MapGet("/api/manifest", (RuntimePackage runtimePackage) => runtimePackage.Manifest)
            .RequirePermission(RuntimePermission.View);

        // Serves a packaged asset by manifest id. The id must be listed in the manifest and its
        // Path must also be present in the package's Files; if either lookup fails the result is
        // 404.
        app.MapGet("/api/assets/{assetId}", (string assetId, RuntimePackage runtimePackage) =>
        {
            // A null Assets list yields null through the conditional access and so becomes 404.
            // The first asset whose Id matches exactly (ordinal, case-sensitive) is used.
            var asset = runtimePackage.Manifest.Assets?.FirstOrDefault(asset => asset.Id == assetId);
            if (asset is null || !runtimePackage.Files.TryGetValue(asset.Path, out var bytes))
            {
                return Results.NotFound();
            }

            // The response bytes come from the package and the content type from the manifest
            // entry, unchanged.
            return Results.File(bytes, asset.ContentType);
        }).RequirePermission(RuntimePermission.View);

        // Current tag samples, reduced to the tags the caller's resource scope covers; callers
        // with no resource restriction get the full list.
        app.MapGet("/api/tags", (
            HttpContext context,
            TagEngine tags,
            SecurityAuthorizer authorizer) => VisibleTags(context, authorizer, tags.Snapshot()))
            .RequirePermission(RuntimePermission.View);
        // Summary counters over one snapshot of tag states.
        app.MapGet("/api/online", (
            RuntimePackage runtimePackage,
            TagEngine tags,
            RuntimeInstance instance) =>
        {
            // The states are taken once so all four counts describe the same moment. Example: 10
            // states with 7 Good, 2 Bad and 1 of another quality give total 10, good 7 and bad 2;
            // the forced count is independent of quality.
            var states = tags.SnapshotStates();
            return Results.Ok(new RuntimeOnlineStatus(
                "Online",
                runtimePackage.Manifest.ProjectId,
                runtimePackage.Manifest.ProjectName,
                runtimePackage.Manifest.ContentSha256,
                Environment.ProcessId,
                instance.StartedUtc,
                states.Count,
                states.Count(state => state.Quality == TagQuality.Good),
                states.Count(state => state.Quality == TagQuality.Bad),
                states.Count(state => state.IsForced)));
        }).RequirePermission(RuntimePermission.View);
        // Same filtering as /api/tags, but each item is a full tag state with last known value and
        // quality rather than a bare sample.
        app.MapGet("/api/online/tags", (
            HttpContext context,
            TagEngine tags,
            SecurityAuthorizer authorizer) => VisibleTags(context, authorizer, tags.SnapshotStates()))
            .RequirePermission(RuntimePermission.View);
        // HMI variable snapshots pass through no resource filter; only DeviceTag values are scoped
        // elsewhere in this file.
        app.MapGet("/api/online/variables", (HmiVariableStore variables) => variables.Snapshot())
            .RequirePermission(RuntimePermission.View);
        // One-shot counterpart of the values stream. It returns the same filtered value set and
        // the sequence it was captured at.
        app.MapGet("/api/online/values", async (
            HttpContext context,
            RuntimeValueHub values,
            SecurityAuthorizer authorizer) =>
        {
            // Capture returns the values together with their sequence, so the header matches
            // exactly the set in the body.
            var snapshot = values.Capture();
            context.Response.Headers[ValueSequenceHeader] = snapshot.Sequence.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            // The header has to be written before Results.Ok starts the response body.
            return Results.Ok(VisibleValues(context, authorizer, snapshot.Values));
        })
            .RequirePermission(RuntimePermission.View);
        // A second route to the same unfiltered variable snapshot as /api/online/variables.
        app.MapGet("/api/hmi/variables", (HmiVariableStore variables) => variables.Snapshot())
            .RequirePermission(RuntimePermission.View);
        // Internal protocol diagnostics can expose addresses and fault details, so they
        // require the protocol management permission.
        app.MapGet("/api/diagnostics/protocols", (IEnumerable<IRuntimeProtocolDriver> protocols) =>
            protocols.OfType<IRuntimeProtocolSchedulerDiagnostics>()
                .Select(driver => driver.GetSchedulerDiagnostics())
                .OrderBy(item => item.Protocol, StringComparer.Ordinal)
                .ToArray())
            .RequirePermission(RuntimePermission.ManageProtocols);
        // Full runtime diagnostics. They require ManageTags, and the protocol section is
        // additionally gated by ManageProtocols.
        app.MapGet("/api/diagnostics/runtime", async (
            HttpContext context,
            RuntimePackage runtimePackage,
            RuntimeInstance instance,
            RuntimeValueHub values,
            RuntimeCommandService commands,
            RuntimeCoordinator coordinator,
            StorageMonitor storage,
            IEnumerable<IRuntimeProtocolDriver> protocols,
            CancellationToken cancellationToken) =>
        {
            // The Process handle is disposed when the handler returns, after its memory and thread
            // figures have been read into the response.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            // A storage pass without retention but with table metrics refreshed is awaited first,
            // so storage.Snapshot below reports current sizes instead of the last scheduled pass.
            await storage.RunPassAsync(runRetention: false, cancellationToken, refreshTableMetrics: true);
            var current = values.Snapshot();
            var principal = context.GetSecurityPrincipal();
            // No principal on the context counts as allowed, the same convention the visibility
            // helpers use.
            var canViewProtocols = principal is null
                || principal.Has(RuntimePermission.ManageProtocols);
            // When the caller lacks the permission, the Where clause empties the sequence. The
            // protocols field is then an empty array rather than missing, and
            // GetSchedulerDiagnostics is never called.
            var protocolDiagnostics = protocols.OfType<IRuntimeProtocolSchedulerDiagnostics>()
                .Where(_ => canViewProtocols)
                .Select(driver => driver.GetSchedulerDiagnostics())
                .OrderBy(item => item.Protocol, StringComparer.Ordinal)
                .ToArray();
            // Uptime is clamped at zero, so a StartedUtc later than the current clock yields 0
            // rather than a negative number. The three value counts split one Snapshot by Kind:
            // DeviceTag, LocalVariable, and SystemVariable for protocolDiagnosticsCount.
            return Results.Ok(new
            {
                status = "Online",
                project = runtimePackage.Manifest.ProjectId,
                hash = runtimePackage.Manifest.ContentSha256,
                processId = Environment.ProcessId,
                startedUtc = instance.StartedUtc,
                uptimeSeconds = Math.Max(0, (long)(DateTimeOffset.UtcNow - instance.StartedUtc).TotalSeconds),
                version = instance.Version,
                operatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                processArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                processorCount = Environment.ProcessorCount,
                workingSetBytes = process.WorkingSet64,
                privateBytes = process.PrivateMemorySize64,
                managedBytes = GC.GetTotalMemory(false),
                threadCount = process.Threads.Count,
                commandQueueLength = commands.QueueLength,
                activeValueCount = current.Count,
                tagValueCount = current.Count(item => item.Kind == RuntimeValueKind.DeviceTag),
                hmiValueCount = current.Count(item => item.Kind == RuntimeValueKind.LocalVariable),
                protocolDiagnosticsCount = current.Count(item => item.Kind == RuntimeValueKind.SystemVariable),
                valuePublicationSequence = values.Sequence,
                liveValueSubscribers = values.ActiveSubscriptions,
                coalescedLiveValues = values.CoalescedValues,
                resynchronizedLiveSubscribers = values.ResynchronizedSubscribers,
                storage = storage.Snapshot,
                storageLevel = storage.Level.ToString(),
                storageProbeType = storage.ProbeOverride?.ProbeType,
                storageSuppressedSamples = storage.SuppressedSamples,
                storagePolicy = new
                {
                    historianDays = storage.Options.HistorianDays,
                    commandAuditDays = storage.Options.CommandAuditDays,
                    securityAuditDays = storage.Options.SecurityAuditDays,
                    alarmEventDays = storage.Options.AlarmEventDays,
                    logRetentionDays = storage.Options.LogRetentionDays,
                    maintenanceIntervalMinutes = storage.Options.MaintenanceIntervalMinutes,
                    maxDatabaseBytes = storage.Options.MaxDatabaseBytes,
                    warningFreeBytes = storage.Options.WarningFreeBytes,
                    criticalFreeBytes = storage.Options.CriticalFreeBytes,
                    keepForever = storage.Options.KeepForever,
                    summary = storage.Options.Describe()
                },
                coordinator = coordinator.Diagnostics,
                protocols = protocolDiagnostics
            });
        }).RequirePermission(RuntimePermission.ManageTags);
        // Tests a caller-supplied tag definition against its protocol without adding it to the
        // runtime.
        app.MapPost("/api/diagnostics/probe", async (
            RuntimeTagDescriptor definition,
            RuntimeTagProbeService probes,
            CancellationToken cancellationToken) =>
        {
            var result = await probes.ProbeAsync(definition, cancellationToken);
            // Success and failure return the same result object; only the status code differs (200
            // or 400).
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        }).RequirePermission(RuntimePermission.ManageProtocols);
        // Browses an OPC UA server through the runtime's OPC UA driver.
        app.MapPost("/api/diagnostics/opcua/browse", async (
            RuntimeOpcUaBrowseRequest request,
            OpcUaProtocolDriver driver,
            CancellationToken cancellationToken) =>
        {
            // The filter turns every driver exception into a 400 carrying its message, except an
            // OperationCanceledException raised while the request's own token is cancelled. That
            // one propagates. A cancellation the driver raises for its own reasons is therefore
            // reported as 400.
            try
            {
                return Results.Ok(await driver.BrowseAsync(request, cancellationToken));
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        }).RequirePermission(RuntimePermission.ManageProtocols);

        // Lists alarms, optionally only active ones, limited to the caller's tag scope.
        app.MapGet("/api/alarms", (
            HttpContext context,
            AlarmEngine alarms,
            SecurityAuthorizer authorizer,
            bool? activeOnly) =>
        {
            // An absent activeOnly query value is treated as false, so the whole alarm snapshot is
            // returned.
            var snapshot = alarms.Snapshot(activeOnly ?? false);
            var principal = context.GetSecurityPrincipal();
            // No principal, or a principal with an empty resource list, is unrestricted.
            if (principal is null || principal.Resources.Count == 0)
            {
                return Results.Ok(snapshot);
            }

            // A live alarm annunciates the state of a specific tag. It is therefore
            // filtered exactly like tag values and history. Unrestricted users
            // retain their full station view.
            return Results.Ok(snapshot
                .Where(alarm => authorizer.Covers(
                    principal,
                    SecurityResource.Tag(alarm.TagId)))
                .ToArray());
        }).RequirePermission(RuntimePermission.View);
        // Acknowledges an alarm as an audited command.
        app.MapPost("/api/alarms/{alarmId}/ack", async (
            string alarmId,
            HttpContext context,
            AlarmEngine alarms,
            TagEngine tags,
            CommandContextFactory operations,
            CancellationToken cancellationToken) =>
        {
            // RequireSecurityPrincipal is used here, not GetSecurityPrincipal, because the command
            // context needs an actor.
            var principal = context.RequireSecurityPrincipal();
            // The alarm id is looked up as a tag key, so an address is attached only when a tag
            // definition has the same id; otherwise the address is null.
            var ackContext = operations.For(
                CommandKind.AlarmAcknowledge,
                principal,
                alarmId,
                AddressOf(tags, alarmId));
            try
            {
                // AcknowledgeAsync receives the command context, which carries the actor and
                // operation id.
                var outcome = await alarms.AcknowledgeAsync(ackContext, alarmId, cancellationToken);
                // Acknowledged maps to 200 and AlreadyAcknowledged to 409. NotFound maps to 404,
                // and any other outcome falls to 503, reported as not recorded and not applied.
                // Every error body repeats the operation id so the attempt can be found in the
                // audit.
                return outcome switch
                {
                    AlarmAcknowledgeOutcome.Acknowledged => Results.Ok(
                        new CommandAccepted(ackContext.OperationId, null)),
                    AlarmAcknowledgeOutcome.AlreadyAcknowledged => Results.Json(
                        new { error = $"Alarm '{alarmId}' was already acknowledged.", alarmId, operationId = ackContext.OperationId },
                        statusCode: StatusCodes.Status409Conflict),
                    AlarmAcknowledgeOutcome.NotFound => Results.Json(
                        new { error = $"Alarm '{alarmId}' does not exist.", alarmId, operationId = ackContext.OperationId },
                        statusCode: StatusCodes.Status404NotFound),
                    _ => Results.Json(
                        new
                        {
                            error = "The acknowledgement could not be recorded, so it was not applied.",
                            alarmId,
                            operationId = ackContext.OperationId
                        },
                        statusCode: StatusCodes.Status503ServiceUnavailable)
                };
            }
            catch (SecurityDeniedException exception)
            {
                // Denial raised inside the engine becomes 403 with the same operation id.
                return Results.Json(new { error = exception.Message, alarmId, operationId = ackContext.OperationId }, statusCode: 403);
            }
        }).RequirePermission(RuntimePermission.AcknowledgeAlarm);

        // Security audit entries, newest selection decided by the store. Without a limit the
        // default is 200, and the value is passed through without bounds checks here.
        app.MapGet("/api/audit", (
            SqliteRuntimeStore store,
            int? limit,
            CancellationToken cancellationToken) =>
            store.ReadAuditAsync(limit ?? 200, cancellationToken))
            .RequirePermission(RuntimePermission.ManageTags);

        // Every issued command, filterable by actor, operation id, resource, kind,
        // recorded status, correlation id, and a time window (UTC).
        app.MapGet("/api/audit/operations", async (
            SqliteRuntimeStore store,
            string? operationId,
            string? actor,
            string? resourceId,
            string? correlationId,
            string? kind,
            string? status,
            DateTimeOffset? fromUtc,
            DateTimeOffset? toUtc,
            int? limit,
            CancellationToken cancellationToken) =>
        {
            // Kind and status are validated case-insensitively before the query is built, so
            // unknown names get a 400 naming the bad value instead of an exception from Enum.Parse
            // below.
            if (kind is not null && !Enum.TryParse<CommandKind>(kind, true, out _))
            {
                return Results.BadRequest(new { error = $"Unknown command kind '{kind}'." });
            }

            if (status is not null && !Enum.TryParse<CommandStatus>(status, true, out _))
            {
                return Results.BadRequest(new { error = $"Unknown command status '{status}'." });
            }

            // The strings are parsed again here; the checks above guarantee these parses succeed.
            // Null filters stay null, and the limit defaults to 500.
            var records = await store.ReadCommandsAsync(
                new CommandAuditQuery(
                    fromUtc,
                    toUtc,
                    actor,
                    operationId,
                    resourceId,
                    kind is null ? null : Enum.Parse<CommandKind>(kind, true),
                    status is null ? null : Enum.Parse<CommandStatus>(status, true),
                    CorrelationId: correlationId,
                    Limit: limit ?? 500),
                cancellationToken);
            // Records are projected through CommandAuditView.From before serialization.
            return Results.Ok(records.Select(CommandAuditView.From).ToArray());
        }).RequirePermission(RuntimePermission.ManageTags);

        // A tag outside the caller's scope answers 404, the same as a tag with no history, so
        // scope does not reveal which tag ids exist. Limit defaults to 1000, and a null fromUtc is
        // passed to the store unchanged.
        app.MapGet("/api/history/{tagId}", async (
            string tagId,
            HttpContext context,
            SqliteRuntimeStore store,
            SecurityAuthorizer authorizer,
            DateTimeOffset? fromUtc,
            int? limit,
            CancellationToken cancellationToken) => !CanSeeTag(context, authorizer, tagId)
                ? Results.NotFound()
                : Results.Ok(await store.ReadHistoryAsync(tagId, fromUtc, limit ?? 1000, cancellationToken)))
            .RequirePermission(RuntimePermission.ViewHistory);

        // Screen and faceplate live queries return a render-ready scene.
        app.MapGet("/api/screens/{screenId}", (
            string screenId,
            HttpContext context,
            RuntimePackage runtimePackage,
            TagEngine tags,
            HmiVariableStore variables,
            RuntimeValueHub values,
            SecurityAuthorizer authorizer) =>
                runtimePackage.Screens.TryGetValue(screenId, out var scene)
                    ? SceneResponse(context, scene, tags, variables, values, authorizer)
                    : Results.NotFound())
            .RequirePermission(RuntimePermission.View);

        // Same as the screens route, but the id is looked up in the package's Faceplates. An
        // unknown id gives 404.
        app.MapGet("/api/faceplates/{faceplateId}", (
            string faceplateId,
            HttpContext context,
            RuntimePackage runtimePackage,
            TagEngine tags,
            HmiVariableStore variables,
            RuntimeValueHub values,
            SecurityAuthorizer authorizer) =>
                runtimePackage.Faceplates.TryGetValue(faceplateId, out var scene)
                    ? SceneResponse(context, scene, tags, variables, values, authorizer)
                    : Results.NotFound())
            .RequirePermission(RuntimePermission.View);

        // Runs an HMI event action as a Control command.
        app.MapPost("/api/actions/execute", async (
            RuntimeActionRequest request,
            HttpContext context,
            RuntimeActionExecutor executor,
            TagEngine tags,
            CommandContextFactory operations,
            CancellationToken cancellationToken) =>
        {
            // The command context uses the event id as its resource, and it takes the address from
            // a tag definition keyed by the screen id, null when none exists.
            var principal = context.RequireSecurityPrincipal();
            var action = operations.For(
                CommandKind.HmiAction,
                principal,
                request.EventId,
                AddressOf(tags, request.ScreenId));
            // The executor receives both the context and the raw request.
            var result = await executor.ExecuteAsync(action, request, cancellationToken);
            if (result.Success)
            {
                return Results.Ok(result);
            }

            // An action whose command record could not be written maps to 503 and keeps its
            // operation id.
            if (result.Code == "CommandNotRecorded")
            {
                return Results.Json(new { result.Error, result.Code, operationId = action.OperationId },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // ScreenRequired gets a trimmed body with the operation id; every other failure
            // returns the full result. Both are status 400.
            return result.Code == "ScreenRequired"
                ? Results.Json(new { result.Error, result.Code, operationId = action.OperationId }, statusCode: 400)
                : Results.BadRequest(result);
        }).RequirePermission(RuntimePermission.Control);

        // Tag sample stream: a ready comment, every visible sample, then live samples until the
        // client disconnects.
        app.MapGet("/api/tags/stream", async (
            HttpContext context,
            TagEngine tags,
            SecurityAuthorizer authorizer) =>
        {
            // Headers must be set before the first write, because that write sends them.
            PrepareEventStream(context);
            await WriteStreamReadyAsync(context, "tags");

            // Subscribing before reading the snapshot buffers changes that happen while the
            // snapshot is written, up to 256 samples, instead of losing them. A tag may then
            // appear twice.
            using var subscription = tags.Subscribe(256);
            // Send the full visible snapshot first.
            foreach (var sample in VisibleTags(context, authorizer, tags.Snapshot()))
            {
                await WriteServerEventAsync(context.Response, sample, context.RequestAborted);
            }

            // The loop ends when RequestAborted cancels the read, which surfaces as an exception
            // out of the handler.
            await foreach (var sample in subscription.Reader.ReadAllAsync(context.RequestAborted))
            {
                // Scope is checked per sample. With no principal on the context, CanSeeTag checks
                // against SecurityPrincipal.LocalConsoleLink() rather than passing everything.
                if (!CanSeeTag(context, authorizer, sample.TagId))
                    continue;
                await WriteServerEventAsync(context.Response, sample, context.RequestAborted);
            }
        }).RequirePermission(RuntimePermission.View);

        // Tag state stream, used as a reconnect-safe feed of full states.
        app.MapGet("/api/online/stream", async (
            HttpContext context,
            TagEngine tags,
            SecurityAuthorizer authorizer) =>
        {
            PrepareEventStream(context);
            await WriteStreamReadyAsync(context, "tags");

            // Subscribing before the baseline keeps updates that arrive while the baseline is
            // being written.
            using var subscription = tags.Subscribe(256);
            // Establish the complete reconnect baseline first, including the last known
            // value and quality of every visible tag.
            foreach (var state in VisibleTags(context, authorizer, tags.SnapshotStates()))
            {
                await WriteServerEventAsync(context.Response, state, context.RequestAborted);
            }

            await foreach (var sample in subscription.Reader.ReadAllAsync(context.RequestAborted))
            {
                if (!CanSeeTag(context, authorizer, sample.TagId))
                    continue;
                // The sample only signals which tag changed; the current state is read back and
                // sent instead. A tag without a state is skipped.
                if (!tags.TryGetState(sample.TagId, out var state))
                    continue;

                await WriteServerEventAsync(context.Response, state, context.RequestAborted);
            }
        }).RequirePermission(RuntimePermission.View);

        // Variable stream. It has no resource filtering and uses the same subscribe-then-snapshot
        // order as the tag streams.
        app.MapGet("/api/online/variables/stream", async (
            HttpContext context,
            HmiVariableStore variables) =>
        {
            PrepareEventStream(context);
            await WriteStreamReadyAsync(context, "variables");

            // Subscribing before Snapshot keeps changes made while the snapshot is written, up to
            // 256.
            using var subscription = variables.Subscribe(256);
            foreach (var snapshot in variables.Snapshot())
            {
                await WriteServerEventAsync(context.Response, snapshot, context.RequestAborted);
            }

            await foreach (var value in subscription.Reader.ReadAllAsync(context.RequestAborted))
            {
                await WriteServerEventAsync(context.Response, value, context.RequestAborted);
            }
        }).RequirePermission(RuntimePermission.View);

        // Coalesced live value stream driven by RuntimeValueHub sequence numbers.
        app.MapGet("/api/online/values/stream", async (
            HttpContext context,
            RuntimeValueHub values,
            SecurityAuthorizer authorizer) =>
        {
            PrepareEventStream(context);
            // The subscription exists before the capture, so every value published after the
            // captured sequence reaches the queue. The queue holds up to 4096 distinct values.
            using var subscription = values.Subscribe(4096);
            var snapshot = values.Capture();
            // Set before the first write below, which sends the headers.
            context.Response.Headers[ValueSequenceHeader] = snapshot.Sequence.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            // An SSE retry field: EventSource clients wait 2000 ms before reconnecting after the
            // stream closes.
            await context.Response.WriteAsync(
                "retry: 2000\n\n",
                context.RequestAborted);
            foreach (var value in VisibleValues(context, authorizer, snapshot.Values))
            {
                await WriteServerEventAsync(context.Response, value, context.RequestAborted);
            }

            // Drain, then test Completed, then wait. Values queued before completion are still
            // sent, and the wait returns once more values arrive or the request is aborted.
            while (true)
            {
                // Each dequeued batch is filtered with the same scope rule as the snapshot.
                foreach (var value in VisibleValues(context, authorizer, subscription.Dequeue()))
                {
                    await WriteServerEventAsync(context.Response, value, context.RequestAborted);
                }
                if (subscription.Completed)
                {
                    break;
                }
                await subscription.WaitForValuesAsync(context.RequestAborted);
            }

            // After an overflow the queue no longer holds every change. The server writes an SSE
            // comment and returns, which closes the stream, and the client's reconnect fetches a
            // fresh snapshot.
            if (subscription.Overflowed)
            {
                await context.Response.WriteAsync(
                    ": resync required: this subscriber fell more than 4096 " +
                    "distinct values behind.\n\n",
                    context.RequestAborted);
                // Flushed explicitly so the comment reaches the client before the response
                // completes.
                await context.Response.Body.FlushAsync(context.RequestAborted);
            }
        }).RequirePermission(RuntimePermission.View);

        // One write route for both HMI variables and runtime tags. The id is resolved against
        // variables first.
        app.MapPost("/api/commands/{tagId}", async (
            string tagId,
            CommandRequest request,
            HttpContext context,
            RuntimeCommandService commands,
            HmiVariableStore variables,
            TagEngine tags,
            CommandContextFactory operations,
            CancellationToken cancellationToken) =>
        {
            // Both branches need an actor for their command context.
            var principal = context.RequireSecurityPrincipal();
            // HMI variables own their definition and their value. The public command
            // route is the single authorized entry point for both runtime-tag and
            // variable writes; variable writes never reach the tag write path.
            if (variables.TryGet(tagId, out _))
            {
                // Variable writes carry no device address.
                var variableCommand = operations.For(
                    CommandKind.HmiVariableWrite,
                    principal,
                    tagId);
                try
                {
                    // The store validates and converts the value against the variable's own
                    // definition.
                    var variableResult = await variables.SetAsync(
                        variableCommand,
                        request.Value,
                        cancellationToken);
                    // Checked before Success: a write whose command record could not be written is
                    // 503, whatever else the result says.
                    if (variableResult.NotRecorded)
                    {
                        return Results.Json(new { Message = variableResult.Error, tagId, operationId = variableCommand.OperationId },
                            statusCode: StatusCodes.Status503ServiceUnavailable);
                    }

                    // On failure the conversion details (code and expected type) are included when
                    // present, otherwise they are null.
                    return variableResult.Success
                        ? Results.Ok(new CommandAccepted(variableCommand.OperationId, variableResult.Value))
                        : Results.Json(new
                        {
                            error = variableResult.Error,
                            failureCode = variableResult.ConversionFailure?.Code,
                            expectedType = variableResult.ConversionFailure?.ExpectedType.ToString(),
                            tagId,
                            operationId = variableCommand.OperationId
                        }, statusCode: 400);
                }
                catch (SecurityDeniedException exception)
                {
                    // A denial inside the store becomes 403 with the operation id.
                    return Results.Json(
                        new { exception.Message, tagId, operationId = variableCommand.OperationId },
                        statusCode: 403);
                }
            }

            // Tag writes carry the tag's address when the tag is defined; an unknown id gets a
            // null address and the command service decides the outcome.
            var command = operations.For(
                CommandKind.TagWrite,
                principal,
                tagId,
                AddressOf(tags, tagId));
            try
            {
                // The service returns the written sample on success.
                var result = await commands.WriteAsync(command, request.Value, cancellationToken);
                // Besides the conversion details, tag write failures report FailureKind, which
                // variable writes do not have.
                return result.Success
                    ? Results.Ok(new CommandAccepted(command.OperationId, result.Sample))
                    : Results.Json(new
                    {
                        error = result.Error,
                        failureCode = result.ConversionFailure?.Code,
                        expectedType = result.ConversionFailure?.ExpectedType.ToString(),
                        tagId,
                        operationId = command.OperationId,
                        failureKind = result.FailureKind.ToString()
                    }, statusCode: 400);
            }
            catch (SecurityDeniedException exception)
            {
                return Results.Json(
                    new { exception.Message, tagId, operationId = command.OperationId },
                    statusCode: 403);
            }
        }).RequirePermission(RuntimePermission.Control);

        // Force overrides the current driver-reported or calculated value with a
        // supervisory replacement until it is released or its duration expires.
        app.MapPost("/api/forces/{tagId}", async (
            string tagId,
            ForceRequest request,
            HttpContext context,
            TagEngine tags,
            CommandContextFactory operations,
            CancellationToken cancellationToken) =>
        {
            // Forcing is a Control command with its own CommandKind, so it is audited separately
            // from ordinary writes.
            var principal = context.RequireSecurityPrincipal();
            var command = operations.For(
                CommandKind.Force,
                principal,
                tagId,
                AddressOf(tags, tagId));
            try
            {
                // A null, zero or negative duration means no expiry, and longer requests are
                // capped at 86,400 seconds (one day). Example: 90,000 becomes 86,400; 0 or -5
                // become null.
                TimeSpan? duration = request.DurationSeconds is > 0
                    ? TimeSpan.FromSeconds(Math.Min(request.DurationSeconds.Value, 86_400))
                    : null;
                // The value is converted and applied by the tag engine, which returns the
                // resulting sample.
                var result = await tags.ForceAsync(command, request.Value, duration, cancellationToken);
                return result.Success
                    ? Results.Ok(new CommandAccepted(command.OperationId, result.Sample))
                    : Results.Json(new
                    {
                        error = result.Error,
                        failureCode = result.ConversionFailure?.Code,
                        expectedType = result.ConversionFailure?.ExpectedType.ToString(),
                        tagId,
                        operationId = command.OperationId
                    }, statusCode: 400);
            }
            catch (SecurityDeniedException exception)
            {
                return Results.Json(
                    new { exception.Message, tagId, operationId = command.OperationId },
                    statusCode: 403);
            }
        }).RequirePermission(RuntimePermission.Control);

        // Releases a force on a tag as its own audited command.
        app.MapDelete("/api/forces/{tagId}", async (
            string tagId,
            HttpContext context,
            TagEngine tags,
            CommandContextFactory operations,
            CancellationToken cancellationToken) =>
        {
            // Release uses its own ReleaseForce command kind.
            var principal = context.RequireSecurityPrincipal();
            var releaseContext = operations.For(
                CommandKind.ReleaseForce,
                principal,
                tagId,
                AddressOf(tags, tagId));
            try
            {
                // On success the tag engine returns the sample that is now current after the
                // release.
                var result = await tags.ReleaseForceAsync(releaseContext, cancellationToken);
                return result.Success
                    ? Results.Ok(new CommandAccepted(releaseContext.OperationId, result.Sample))
                    : Results.Json(
                        new { error = result.Error, tagId, operationId = releaseContext.OperationId },
                        statusCode: 400);
            }
            catch (SecurityDeniedException exception)
            {
                return Results.Json(
                    new { exception.Message, tagId, operationId = releaseContext.OperationId },
                    statusCode: 403);
            }
        }).RequirePermission(RuntimePermission.Control);
        // User administration routes are registered last; each one requires ManageUsers.
        MapSecurityAdministrationEndpoints(app);
        return app;
    }

    // Routes that must work before a browser authenticates are AllowAnonymous.
    private static void MapAuthEndpoints(WebApplication app)
    {
        // Order matters: the transport rule is checked first, then the throttle, then credentials.
        // A refused transport never takes a throttle slot.
        app.MapPost("/api/auth/login", async (
            LoginRequest request,
            HttpContext context,
            RuntimeSecurityState security,
            CancellationToken cancellationToken) =>
        {
            var policy = security.Policy;
            var isHttps = context.Request.IsHttps;
            var isLoopback = RuntimeSecurityState.IsLoopback(context.Connection.RemoteIpAddress);
            // The policy decides from HTTPS and loopback status whether credentials may be
            // submitted over this connection.
            if (!policy.IsLoginTransportAllowed(isHttps, isLoopback))
            {
                // The refusal is audited under the submitted user name, or an empty string when
                // none was given.
                await security.Audit.RecordAsync(new SecurityAuditEvent(
                    DateTimeOffset.UtcNow,
                    request.UserName ?? string.Empty,
                    "SecurityLoginRefusedByTransport",
                    context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    policy.DescribeLoginTransportRule(isHttps, isLoopback)), cancellationToken);
                return Results.Json(new
                {
                    code = "InsecureTransport",
                    error = policy.DescribeLoginTransportRule(isHttps, isLoopback)
                }, statusCode: StatusCodes.Status403Forbidden);
            }

            // Throttling is keyed by remote address; requests without one share the single key
            // "unknown".
            var client = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            var now = DateTimeOffset.UtcNow;
            // A refused entry returns 429 before the try block, so Exit is not called for it.
            if (!await security.Throttle.TryEnterAsync(client, now, cancellationToken))
            {
                return Results.Json(new { error = "TooManyRequests" },
                    statusCode: StatusCodes.Status429TooManyRequests);
            }

            // The finally releases the throttle slot after every attempt that entered, including
            // failed credentials and exceptions.
            try
            {
                var result = await security.Users.AuthenticateAsync(
                    request.UserName, request.Password, cancellationToken);
                // Success requires both the Succeeded outcome and a non-null user. The outcome
                // name is returned as the error code.
                if (result.Outcome != AuthenticationOutcome.Succeeded || result.User is null)
                {
                    return Results.Json(new
                    {
                        code = result.Outcome.ToString(),
                        error = result.Message
                    }, statusCode: StatusCodes.Status401Unauthorized);
                }

                // A normal browser session, stamped with the same instant used for throttling.
                var session = security.Sessions.Create(
                    result.User,
                    SecurityAuthenticationMethod.Session,
                    now);
                // Cookies must be added before the result writes the body.
                WriteSessionCookies(context, session);
                // The body also returns the session token and CSRF token, alongside the resolved
                // permission names.
                return Results.Ok(DescribeSession(session, result.User));
            }
            finally
            {
                security.Throttle.Exit();
            }
        }).AllowAnonymous();

        // Anonymous so a caller whose session is already invalid can still clear cookies.
        app.MapPost("/api/auth/logout", async (
            HttpContext context,
            RuntimeSecurityState security,
            CancellationToken cancellationToken) =>
        {
            var session = context.GetRuntimeSession();
            var principal = context.GetSecurityPrincipal();
            // Only a revocation that actually succeeded is audited. A missing or already revoked
            // session skips the audit entry.
            if (session is not null && security.Sessions.Revoke(session.Token))
            {
                await security.Audit.RecordAsync(new SecurityAuditEvent(
                    DateTimeOffset.UtcNow,
                    principal?.AuditName ?? session.UserName,
                    "SecurityLogout",
                    session.UserName,
                    "Signed out."), cancellationToken);
            }
            // Cookies are cleared and 200 is returned in every case.
            ClearSessionCookies(context);
            return Results.Ok(new { signedOut = true });
        }).AllowAnonymous();

        // Describes the current principal. It carries neither AllowAnonymous nor RequirePermission
        // here, and RequireSecurityPrincipal needs an authenticated caller.
        app.MapGet("/api/auth/me", (HttpContext context) =>
        {
            var principal = context.RequireSecurityPrincipal();
            var session = context.GetRuntimeSession();
            // The CSRF token and expiry are null when the principal was not authenticated through
            // a session.
            return Results.Ok(new
            {
                user = principal.UserName,
                userId = principal.UserId,
                roles = principal.Roles.ToArray(),
                permissions = RuntimePermissionNames.ToNames(principal.Permissions),
                method = principal.Method.ToString(),
                localConsole = principal.IsLocalConsole,
                csrfToken = session?.CsrfToken,
                expiresUtc = session?.ExpiresUtc
            });
        });

        // Mint a short-lived, one-use console link for the browser shown on the
        // runtime's own desktop. Only a caller authenticated over the local pipe may
        // request it.
        app.MapPost("/api/auth/console-link", async (
            ConsoleLinkRequest? request,
            HttpContext context,
            RuntimeSecurityState security,
            CancellationToken cancellationToken) =>
        {
            // An authenticated principal is required, and only the LocalConsole method passes the
            // check below.
            var principal = context.RequireSecurityPrincipal();
            if (principal.Method != SecurityAuthenticationMethod.LocalConsole)
            {
                return Results.Json(
                    new { code = "Forbidden", error = "The console link requires the local console credential." },
                    statusCode: StatusCodes.Status403Forbidden);
            }

            // Default scope when the request names none: these seven permissions.
            RuntimePermission permissions = RuntimePermission.View
                | RuntimePermission.Control
                | RuntimePermission.AcknowledgeAlarm
                | RuntimePermission.ViewHistory
                | RuntimePermission.ManageProtocols
                | RuntimePermission.ManageUsers
                | RuntimePermission.ManageTags;
            // The request may be null or blank, and then the default stands. A non-blank list
            // replaces the default entirely, and a parse error becomes 400.
            if (!string.IsNullOrWhiteSpace(request?.Permissions)
                && !RuntimePermissionNames.TryParse(request.Permissions, out permissions, out var error))
            {
                return Results.BadRequest(new { error });
            }

            // Issue stamps the token with the current time; the lifetime comes from the security
            // policy.
            var token = security.ConsoleLinks.Issue(DateTimeOffset.UtcNow, permissions);
            // The audit text rounds the lifetime to whole seconds and names the granted scope.
            await security.Audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow,
                principal.AuditName,
                "SecurityConsoleLinkIssued",
                "local console",
                $"Link expires in {security.Policy.ConsoleLinkLifetime.TotalSeconds:0} seconds; scope {RuntimePermissionNames.Format(permissions)}."), cancellationToken);
            // The path escapes the token for use as a query value; the response also returns the
            // raw token.
            return Results.Ok(new
            {
                token,
                path = $"/api/auth/console?console={Uri.EscapeDataString(token)}",
                expiresInSeconds = security.Policy.ConsoleLinkLifetime.TotalSeconds,
                permissions = RuntimePermissionNames.ToNames(permissions)
            });
        });

        // Redeems a console link. It is anonymous because the browser arrives without a session.
        app.MapGet("/api/auth/console", async (
            HttpContext context,
            RuntimeSecurityState security,
            CancellationToken cancellationToken) =>
        {
            // A missing console query value gives a null token, which is handed to Redeem like any
            // other.
            var token = context.Request.Query["console"].FirstOrDefault();
            // Null means the link was not accepted; the audit text below covers unknown, used and
            // expired links.
            var permissions = security.ConsoleLinks.Redeem(token, DateTimeOffset.UtcNow);
            if (permissions is null)
            {
                await security.Audit.RecordAsync(new SecurityAuditEvent(
                    DateTimeOffset.UtcNow,
                    "anonymous",
                    "SecurityConsoleLinkRejected",
                    "local console",
                    "The console link was unknown, already used, or expired."), cancellationToken);
                // A rejected link still redirects to the viewer, but it sets no cookies.
                return Results.Redirect("/", permanent: false);
            }

            // The console session carries exactly the permissions stored with the link.
            var session = security.Sessions.CreateConsoleSession(
                DateTimeOffset.UtcNow,
                permissions.Value);
            // Cookies are written before the redirect result so they travel with the 302.
            WriteSessionCookies(context, session);
            await security.Audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow,
                "local console",
                "SecurityConsoleLinkRedeemed",
                "local console",
                $"Scope {RuntimePermissionNames.Format(permissions.Value)}."), cancellationToken);
            return Results.Redirect("/", permanent: false);
        }).AllowAnonymous();
    }

    private static void MapSecurityAdministrationEndpoints(WebApplication app)
    {
        // Lists users in their public view, the permissions each built-in role resolves to (one
        // role at a time), and the full permission name list.
        app.MapGet("/api/security/users", (RuntimeSecurityState security) =>
            Results.Ok(new
            {
                users = security.Users.Users.Select(user => (object)user.ToPublicView()).ToArray(),
                roles = SecurityRoles.All.Select(role => new
                {
                    role,
                    permissions = RuntimePermissionNames.ToNames(
                        SecurityRoles.Resolve([role]))
                }).ToArray(),
                permissions = RuntimePermissionNames.All
            })).RequirePermission(RuntimePermission.ManageUsers);

        // Creates a user; validation is done by the user store.
        app.MapPost("/api/security/users", async (
            CreateUserRequest request,
            HttpContext context,
            RuntimeSecurityState security,
            CancellationToken cancellationToken) =>
        {
            // Null name, password, roles and permissions become empty values; Resources is passed
            // as received.
            var (user, message) = await security.Users.CreateUserAsync(
                request.UserName ?? string.Empty,
                request.Password ?? string.Empty,
                request.Roles ?? [],
                request.Resources,
                request.Permissions ?? string.Empty,
                cancellationToken);
            // A null user means validation failed, and the store's message is returned as a 400.
            if (user is null)
            {
                return Results.BadRequest(new { error = message });
            }

            // The actor may be null. The audit then records "security" as the actor and "unknown"
            // as creator.
            var actor = context.GetSecurityPrincipal();
            await security.Audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow,
                actor?.AuditName ?? "security",
                "SecurityUserCreated",
                user.Name,
                $"Created by {actor?.UserName ?? "unknown"}; roles: {string.Join(", ", user.Roles)}."), cancellationToken);
            return Results.Ok(user.ToPublicView());
        }).RequirePermission(RuntimePermission.ManageUsers);

        // Enables or disables a user.
        app.MapPost("/api/security/users/{userId}/enabled", async (
            string userId,
            SetEnabledRequest request,
            HttpContext context,
            RuntimeSecurityState security,
            CancellationToken cancellationToken) =>
        {
            var (ok, message) = await security.Users.SetEnabledAsync(
                userId, request.Enabled, cancellationToken);
            if (!ok)
            {
                return Results.BadRequest(new { error = message });
            }

            // Sessions are revoked on both enable and disable, and the number revoked is reported.
            var revoked = security.Sessions.RevokeAllForUser(userId);
            var actor = context.GetSecurityPrincipal();
            await security.Audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow,
                actor?.AuditName ?? "security",
                request.Enabled ? "SecurityUserEnabled" : "SecurityUserDisabled",
                userId,
                $"Sessions revoked: {revoked}."), cancellationToken);
            return Results.Ok(new { request.Enabled, revokedSessions = revoked });
        }).RequirePermission(RuntimePermission.ManageUsers);

        // Replaces a user's roles. Existing sessions are not revoked here.
        app.MapPost("/api/security/users/{userId}/roles", async (
            string userId,
            SetRolesRequest request,
            HttpContext context,
            RuntimeSecurityState security,
            CancellationToken cancellationToken) =>
        {
            // Null roles are sent to the store as an empty array.
            var (ok, message) = await security.Users.SetRolesAsync(
                userId, request.Roles ?? Array.Empty<string>(), cancellationToken);
            if (!ok)
            {
                return Results.BadRequest(new { error = message });
            }
            var actor = context.GetSecurityPrincipal();
            await security.Audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow,
                actor?.AuditName ?? "security",
                "SecurityUserRolesChanged",
                userId,
                "Roles: " + string.Join(", ", request.Roles ?? Array.Empty<string>()) + "."), cancellationToken);
            // Echoes the roles as received, so the field is null when the request sent none.
            return Results.Ok(new { request.Roles });
        }).RequirePermission(RuntimePermission.ManageUsers);

        // Sets a new password and then revokes every session of that user.
        app.MapPost("/api/security/users/{userId}/password", async (
            string userId,
            SetPasswordRequest request,
            HttpContext context,
            RuntimeSecurityState security,
            CancellationToken cancellationToken) =>
        {
            // A null password is passed as an empty string; the store decides whether it is
            // acceptable.
            var (ok, message) = await security.Users.SetPasswordAsync(
                userId, request.Password ?? string.Empty, cancellationToken);
            if (!ok)
            {
                return Results.BadRequest(new { error = message });
            }
            // Revocation happens only after the password change succeeded.
            var revoked = security.Sessions.RevokeAllForUser(userId);
            var actor = context.GetSecurityPrincipal();
            await security.Audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow,
                actor?.AuditName ?? "security",
                "SecurityUserPasswordChanged",
                userId,
                $"Sessions revoked: {revoked}."), cancellationToken);
            return Results.Ok(new { changed = true, revokedSessions = revoked });
        }).RequirePermission(RuntimePermission.ManageUsers);
    }

    /// <summary>
    /// Login response body: the tokens, identity, roles, permission names resolved from the user's
    /// roles, and the session expiry.
    /// </summary>
    private static object DescribeSession(RuntimeSession session, SecurityUser user) => new
    {
        session.Token,
        session.CsrfToken,
        user = user.Name,
        userId = user.Id,
        roles = user.Roles.ToArray(),
        permissions = RuntimePermissionNames.ToNames(user.ResolvePermissions()),
        session.ExpiresUtc
    };

    // HttpOnly is applied only to the credential. The CSRF token must be readable
    // by the served same-origin console, while SameSite=Strict prevents a third
    // party form from carrying either value in the normal browser flow.
    private static void WriteSessionCookies(HttpContext context, RuntimeSession session)
    {
        // MaxAge is measured from now to the session expiry, so the cookie ends with the session.
        // Secure follows the request scheme, so a login allowed over plain HTTP still receives
        // cookies.
        var options = new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = context.Request.IsHttps,
            Path = "/",
            MaxAge = session.ExpiresUtc - DateTimeOffset.UtcNow
        };
        // The credential cookie carries the session token.
        context.Response.Cookies.Append("draretor.session", session.Token, options);
        // The CSRF cookie reuses the credential's MaxAge so both expire together.
        context.Response.Cookies.Append(
            "draretor.csrf",
            session.CsrfToken,
            new CookieOptions
            {
                HttpOnly = false,
                SameSite = SameSiteMode.Strict,
                Secure = context.Request.IsHttps,
                Path = "/",
                MaxAge = options.MaxAge
            });
    }

    /// <summary>
    /// The "/" path matches the path used when the cookies were written; a delete with a different
    /// path would not remove them.
    /// </summary>
    private static void ClearSessionCookies(HttpContext context)
    {
        context.Response.Cookies.Delete("draretor.session", new CookieOptions { Path = "/" });
        context.Response.Cookies.Delete("draretor.csrf", new CookieOptions { Path = "/" });
    }
    /// <summary>
    /// Must run before the first write to the response, because that write sends the headers.
    /// </summary>
    private static void PrepareEventStream(HttpContext context)
    {
        // No caching of any kind, so intermediaries do not store or replay the event stream.
        context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
        context.Response.ContentType = "text/event-stream";
    }

    /// <summary>
    /// Looks up the address of a tag definition. Null or empty ids and unknown ids give null.
    /// </summary>
    private static string? AddressOf(TagEngine tags, string? resourceId) =>
        !string.IsNullOrEmpty(resourceId) && tags.Definitions.TryGetValue(resourceId, out var definition)
            ? definition.Address
            : null;

    /// <summary>
    /// Filters runtime values by the caller's tag scope.
    /// </summary>
    private static IReadOnlyList<RuntimeValue> VisibleValues(
        HttpContext context,
        SecurityAuthorizer authorizer,
        IReadOnlyList<RuntimeValue> values)
    {
        // Unrestricted callers get the input list itself; restricted callers get a filtered copy.
        var principal = context.GetSecurityPrincipal();
        return principal is null || principal.Resources.Count == 0
            ? values
            : values.Where(value => CanSee(principal, authorizer, value.Kind, value.Id)).ToArray();
    }

    /// <summary>
    /// Only DeviceTag values are scoped. Local and system variables pass for every principal, and a
    /// tag passes when the authorizer covers it.
    /// </summary>
    private static bool CanSee(
        SecurityPrincipal principal,
        SecurityAuthorizer authorizer,
        RuntimeValueKind kind,
        string? id) =>
        kind != RuntimeValueKind.DeviceTag || authorizer.Covers(principal, SecurityResource.Tag(id));

    /// <summary>
    /// Unlike the list filters, which treat a missing principal as unrestricted, this substitutes
    /// SecurityPrincipal.LocalConsoleLink() and asks the authorizer.
    /// </summary>
    private static bool CanSeeTag(
        HttpContext context,
        SecurityAuthorizer authorizer,
        string tagId) =>
        CanSee(
            context.GetSecurityPrincipal() ?? SecurityPrincipal.LocalConsoleLink(),
            authorizer,
            RuntimeValueKind.DeviceTag,
            tagId);

    /// <summary>
    /// Sample overload; same unrestricted rule as VisibleValues, but every item is checked as a
    /// tag.
    /// </summary>
    private static IReadOnlyList<TagSample> VisibleTags(
        HttpContext context,
        SecurityAuthorizer authorizer,
        IReadOnlyList<TagSample> samples)
    {
        var principal = context.GetSecurityPrincipal();
        return principal is null || principal.Resources.Count == 0
            ? samples
            : samples.Where(sample => authorizer.Covers(
                principal,
                SecurityResource.Tag(sample.TagId))).ToArray();
    }

    /// <summary>
    /// State overload with the same rule, keyed by each state's TagId.
    /// </summary>
    private static IReadOnlyList<RuntimeTagState> VisibleTags(
        HttpContext context,
        SecurityAuthorizer authorizer,
        IReadOnlyList<RuntimeTagState> states)
    {
        var principal = context.GetSecurityPrincipal();
        return principal is null || principal.Resources.Count == 0
            ? states
            : states.Where(state => authorizer.Covers(
                principal,
                SecurityResource.Tag(state.TagId))).ToArray();
    }

    /// <summary>
    /// Builds a render-ready scene for one request.
    /// </summary>
    private static IResult SceneResponse(
        HttpContext context,
        RenderScene scene,
        TagEngine tags,
        HmiVariableStore variables,
        RuntimeValueHub values,
        SecurityAuthorizer authorizer)
    {
        // The sequence is read before enrichment and written as a header, so the client knows
        // which hub sequence the scene corresponds to.
        var sequence = values.Sequence;
        context.Response.Headers[ValueSequenceHeader] = sequence.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        // Hidden nodes are dropped and tag reads are limited to the caller's scope through
        // CanSeeTag.
        var enriched = RuntimeSceneEnricher.Enrich(
            scene,
            tags,
            variables,
            values,
            keepHiddenNodes: false,
            canReadTag: tagId => CanSeeTag(context, authorizer, tagId));
        // Serialized with the package JSON options instead of the framework defaults.
        return Results.Json(enriched, RuntimePackage.JsonOptions);
    }

    /// <summary>
    /// Enrichment variant that keeps hidden nodes and applies no tag filter.
    /// </summary>
    private static RenderScene EnrichScene(
        RenderScene scene,
        TagEngine tags,
        HmiVariableStore variables,
        RuntimeValueHub values) =>
        RuntimeSceneEnricher.Enrich(
            scene,
            tags,
            variables,
            values,
            keepHiddenNodes: true,
            canReadTag: null);

    /// <summary>
    /// Writes an SSE comment naming the stream.
    /// </summary>
    private static async Task WriteStreamReadyAsync(HttpContext context, string stream)
    {
        // Complete the initial handshake before the operation subscribes to its data
        // source. SSE comments are ignored by browsers and have no client contract.
        await context.Response.WriteAsync($": {stream} stream ready\n\n", context.RequestAborted);
        // The flush forces headers and the comment onto the wire before any data exists.
        await context.Response.Body.FlushAsync(context.RequestAborted);
    }

    /// <summary>
    /// Writes one SSE event: a single data line followed by the blank line that ends the event.
    /// </summary>
    private static async Task WriteServerEventAsync<T>(
        HttpResponse response,
        T value,
        CancellationToken cancellationToken)
    {
        // Runtime values carry their pre-serialized stream payload.
        var payload = value is RuntimeValue { StreamJson: not null } encoded
            ? encoded.StreamJson
            : JsonSerializer.Serialize(value, RuntimePackage.JsonOptions);
        // Each event is flushed immediately so it is not held in the response buffer.
        await response.WriteAsync($"data: {payload}\n\n", cancellationToken);
        await response.Body.FlushAsync(cancellationToken);
    }
}
