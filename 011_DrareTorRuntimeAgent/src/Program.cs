/*
 * Runs a management web service for a runtime agent. It parses command-line options, prepares the
 * audit log and credential store, and refuses to start when management would travel over plain
 * HTTP to a non-loopback host unless that is explicitly allowed. It then loads or creates a TLS
 * certificate and builds a Kestrel host. Each request passes through a header middleware, then
 * AgentAuthenticationMiddleware, then the authorization guard, before reaching an endpoint gated
 * by a capability; only the liveness probe is anonymous. Deployment and engine endpoints delegate
 * to RuntimeDeploymentManager and audit the outcome, while runtime endpoints proxy calls to the
 * engine through RuntimeEngineController.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using DrareTor.Runtime.Agent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

// The int returned by Run becomes the process exit code: 2 for bad configuration, 0 or 1 after a
// credential reset, 0 once the host stops.
return await Run(args);

static async Task<int> Run(string[] args)
{
    // Runs first, before option parsing, so it is already in effect for every later step,
    // including the usage-error path.
    WindowsProcessHardening.SuppressSystemErrorDialogs();
    RuntimeAgentOptions options;
    // Only ArgumentException from parsing is turned into a usage message and exit code 2; any
    // other exception propagates.
    try { options = RuntimeAgentOptions.Parse(args); }
    catch (ArgumentException ex)
    {
        Console.Error.WriteLine(ex.Message);
        Console.Error.WriteLine("Usage: DrareTor.Runtime.Agent [--data directory] [--runtime executable] [--urls https://127.0.0.1:5091] [--hmi-urls http://127.0.0.1:5080] [--token-file path] [--certificate-thumbprint value] [--certificate-password-file path] [--service-name DrareTorRuntimeAgent] [--service] [--reset-credentials]");
        return 2;
    }

    // The audit log lives in the "logs" subfolder of the data directory and is created first
    // because the credential store is given it.
    var audit = new AgentAuditLog(Path.Combine(options.DataDirectory, "logs"));
    var credentials = new AgentCredentialStore(options, audit);
    // The reset path prints the new secret and exits before any web host is built, so it never
    // serves requests.
    if (options.ResetCredentials)
    {
        var reset = await credentials.ResetAsync(CancellationToken.None);
        Console.WriteLine("Runtime Agent credentials were reset. Credential: " + reset.CredentialName);
        Console.WriteLine("Secret (shown once): " + reset.Secret);
        Console.WriteLine("Also written to: " + credentials.BootstrapTokenPath);
        Console.WriteLine("Credential store: " + credentials.FilePath);
        // Exit code 1 signals that the reset produced no secret; otherwise 0.
        return reset.Secret is null ? 1 : 0;
    }

    var bootstrap = await credentials.InitializeAsync(CancellationToken.None);
    // A corrupt store does not stop startup: the agent still runs, but per the message no
    // credential authenticates, leaving only the anonymous liveness probe usable.
    if (bootstrap.State == AgentCredentialStoreState.Corrupt)
    {
        Console.Error.WriteLine($"Runtime Agent credential store '{credentials.FilePath}' could not be read, so no management credential authenticates and the " +
            $"management plane stays closed. Reason: {bootstrap.Error}");
        Console.Error.WriteLine("Run the agent once with --reset-credentials as a local administrator to recover.");
    }

    var exposedManagementUrl = options.ManagementUrls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .FirstOrDefault(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && !IsLoopback(uri.Host));
    if (exposedManagementUrl is not null && !options.AllowInsecureManagement)
    {
        Console.Error.WriteLine($"Runtime Agent management URL '{exposedManagementUrl}' is reachable from the network over plain HTTP, which would send the management credential in cleartext. " +
            "Configure https, bind loopback, or start with --security-allow-insecure-management to accept the risk explicitly on an isolated network.");
        return 2;
    }

    // The certificate is nullable; when it is null, no HTTPS defaults are configured below and the
    // liveness probe reports a null thumbprint.
    X509Certificate2? certificate;
    try { certificate = RuntimeAgentCertificate.LoadOrCreate(options); }
    catch (Exception exception) when (exception is InvalidOperationException or IOException or InvalidDataException or ArgumentException)
    {
        Console.Error.WriteLine(exception.Message);
        return 2;
    }
    // Captured once so that live, info and status all report the same start time.
    var startedAtUtc = DateTimeOffset.UtcNow;

    // Passing an empty Args array keeps the host builder from reading the command line again, so
    // settings come only from RuntimeAgentOptions.
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
    // Default providers are cleared, so logging goes either to the platform service integration or
    // to the console, never both.
    builder.Logging.ClearProviders();
    if (options.ServiceMode && OperatingSystem.IsWindows())
        PlatformServiceConfiguration.ConfigureWindowsService(builder, options.ServiceName);
    else if (options.ServiceMode && OperatingSystem.IsLinux())
        PlatformServiceConfiguration.ConfigureSystemd(builder, options.ServiceName);
    else
        builder.Logging.AddConsole();

    // Binds the same semicolon list that was checked above for plain-HTTP exposure.
    builder.WebHost.UseUrls(options.ManagementUrls);
    builder.WebHost.ConfigureKestrel(server =>
    {
        // 512 MiB is 536,870,912 bytes, and it caps every request body, including package uploads
        // to the stage endpoint.
        server.Limits.MaxRequestBodySize = 512L * 1024 * 1024;
        if (certificate is not null)
            server.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
    });

    builder.Services.AddSingleton(options);
    builder.Services.AddSingleton(audit);
    builder.Services.AddSingleton(credentials);
    builder.Services.AddSingleton(new AgentAuthenticationThrottle());
    builder.Services.AddSingleton<RuntimeAgentStateStore>();
    builder.Services.AddSingleton<RuntimeEngineController>();
    // Both the interface and the hosted-service registration resolve the concrete singleton, so
    // endpoints and the host's start and stop share one controller instance.
    builder.Services.AddSingleton<IRuntimeEngineController>(services => services.GetRequiredService<RuntimeEngineController>());
    builder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(services => services.GetRequiredService<RuntimeEngineController>());
    builder.Services.AddSingleton<RuntimeDeploymentManager>();
    var app = builder.Build();

    // Headers are set before next() so they apply to every response, including ones rejected by
    // the authentication and authorization steps.
    app.Use(async (context, next) =>
    {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        context.Response.Headers["X-Frame-Options"] = "DENY";
        // HSTS (31,536,000 seconds, one year) is sent only on HTTPS responses.
        if (context.Request.IsHttps)
            context.Response.Headers.StrictTransportSecurity = "max-age=31536000";
        await next();
    });
    // Authentication must run before the guard, and endpoints read the principal that
    // authentication attaches to the context.
    app.UseMiddleware<AgentAuthenticationMiddleware>();
    app.UseAgentAuthorizationGuard();

    app.MapGet("/api/management/live", () => Results.Ok(new
    {
        state = "Live",
        processId = Environment.ProcessId,
        version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0",
        startedAtUtc,
        thumbprint = certificate is null ? null : RuntimeAgentCertificate.Fingerprint(certificate)
    })).AllowAnonymous();

    app.MapGet("/api/management/ready", (RuntimeAgentOptions agentOptions, RuntimeAgentStateStore store) =>
    {
        // The executable counts as present if either the configured file or a .dll with the same
        // base name exists; for "engine.exe" it also checks "engine.dll". If it is missing, or the
        // data directory is missing, the response is 503.
        var executableReady = File.Exists(agentOptions.RuntimeExecutable) || File.Exists(Path.ChangeExtension(agentOptions.RuntimeExecutable, ".dll"));
        var dataReady = Directory.Exists(store.RuntimeDataDirectory);
        return executableReady && dataReady
            ? Results.Ok(new { state = "Ready", executableReady, dataDirectory = agentOptions.DataDirectory })
            : Results.Json(new { state = "NotReady", executableReady, dataDirectory = agentOptions.DataDirectory }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }).RequireCapability(AgentCapability.Status);

    app.MapGet("/api/management/info", async (RuntimeAgentStateStore store, RuntimeDeploymentManager deployments, RuntimeEngineController engine, CancellationToken cancellationToken) =>
    {
        var state = await store.ReadAsync(cancellationToken);
        var identity = EngineIdentity.Current;
        // The trailing true is a constant passed to every status record; the other values come
        // from the state store, deployment manager, engine snapshot and engine identity.
        return new RuntimeAgentStatus("Online", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0", Environment.ProcessId, startedAtUtc, engine.Snapshot, state.CurrentReleaseId, state.PreviousReleaseId, state.HmiUrls, deployments.OperationInProgress, deployments.LastOperation, deployments.LastError, identity.OperatingSystem, identity.Architecture, identity.RuntimeIdentifier, identity.EngineReleaseId, true);
    }).RequireCapability(AgentCapability.Status);

    app.MapGet("/api/management/status", async (RuntimeAgentStateStore store, RuntimeDeploymentManager deployments, RuntimeEngineController engine, CancellationToken cancellationToken) =>
    {
        var state = await store.ReadAsync(cancellationToken);
        var identity = EngineIdentity.Current;
        return Results.Ok(new
        {
            engine = engine.Snapshot,
            currentReleaseId = state.CurrentReleaseId,
            previousReleaseId = state.PreviousReleaseId,
            autoStart = state.AutoStart,
            hmiUrls = state.HmiUrls,
            operationInProgress = deployments.OperationInProgress,
            lastOperation = deployments.LastOperation,
            lastError = deployments.LastError,
            agentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0",
            operatingSystem = identity.OperatingSystem,
            architecture = identity.Architecture,
            runtimeIdentifier = identity.RuntimeIdentifier,
            engineReleaseId = identity.EngineReleaseId
        });
    }).RequireCapability(AgentCapability.Status);

    app.MapGet("/api/management/releases", (RuntimeAgentStateStore store, CancellationToken cancellationToken) => store.ReadReleasesAsync(cancellationToken))
        .RequireCapability(AgentCapability.Status);

    // The limit defaults to 200 and is clamped to 1..500, so limit=0 returns 1 entry and
    // limit=5000 returns 500.
    app.MapGet("/api/management/logs", (IRuntimeEngineController engine, int? limit) =>
        engine.RecentLogs.TakeLast(Math.Clamp(limit ?? 200, 1, 500)).ToArray()).RequireCapability(AgentCapability.Diagnostics);
    // Unlike logs, the limit is passed to Read unclamped.
    app.MapGet("/api/management/audit", (AgentAuditLog log, int? limit) => log.Read(limit ?? 200)).RequireCapability(AgentCapability.Administer);

    app.MapGet("/api/management/credentials", (AgentCredentialStore store) =>
        Results.Ok(new { state = store.State.ToString(), credentials = store.Credentials.Select(credential => credential.ToPublicView()).ToArray(), allowedCapabilities = AgentCapabilityNames.All }))
        .RequireCapability(AgentCapability.Administer);

    app.MapPost("/api/management/credentials", async (AgentCredentialRequest request, HttpContext context, AgentCredentialStore store, CancellationToken cancellationToken) =>
    {
        // Unparseable capability names are rejected with the parser's error before anything is
        // issued.
        if (!AgentCapabilityNames.TryParse(request.Capabilities, out var capabilities, out var error))
            return Results.BadRequest(new { error });
        // Only 1..3650 days becomes a lifetime; 30 gives 30 days, while null, 0, negatives or 4000
        // become null and are passed to IssueAsync as no lifetime.
        var lifetime = request.LifetimeDays is > 0 and <= 3650 ? TimeSpan.FromDays(request.LifetimeDays.Value) : (TimeSpan?)null;
        // RequireAgentPrincipal is used here because the issuer's id and name are recorded with
        // the new credential.
        var principal = AgentSecurityNames.RequireAgentPrincipal(context);
        var (credential, secret, issueError) = await store.IssueAsync(request.Name ?? string.Empty, capabilities, lifetime, principal.CredentialId, principal.Name, cancellationToken);
        // The plaintext secret appears only in this response.
        return credential is null
            ? Results.BadRequest(new { error = issueError })
            : Results.Ok(new { credential = credential.ToPublicView(), secret, note = "Store this secret now; it is not recoverable and is only stored as a hash." });
    }).RequireCapability(AgentCapability.Administer);

    app.MapPost("/api/management/credentials/{credentialId}/revoke", async (string credentialId, HttpContext context, AgentCredentialStore store, CancellationToken cancellationToken) =>
    {
        var principal = AgentSecurityNames.RequireAgentPrincipal(context);
        var (revoked, revokeError) = await store.RevokeAsync(credentialId, principal.CredentialId, principal.Name, cancellationToken);
        return revoked ? Results.Ok(new { revoked = credentialId }) : Results.BadRequest(new { error = revokeError });
    }).RequireCapability(AgentCapability.Administer);

    app.MapPost("/api/management/projects/stage", async (HttpRequest request, HttpContext context, RuntimeDeploymentManager deployments, AgentAuditLog log, CancellationToken cancellationToken) =>
    {
        // The principal may be null, in which case the audit entries use "-" for id and name.
        var principal = AgentSecurityNames.GetAgentPrincipal(context);
        var declared = request.Headers["X-Package-Sha256"].FirstOrDefault();
        // A missing hash header is audited and rejected before the body is read.
        if (string.IsNullOrWhiteSpace(declared))
        {
            await log.RecordAsync(principal?.CredentialId ?? "-", principal?.Name ?? "-", "AgentDeployRejected", "-", 400, "The X-Package-Sha256 header is required: declare the SHA-256 of the package you are staging.", cancellationToken);
            return Results.BadRequest(new RuntimeStageResult(false, null, "The X-Package-Sha256 header is required: declare the SHA-256 of the package you are staging."));
        }
        // The request body is streamed to the manager together with the caller's declared SHA-256.
        var result = await deployments.StageAsync(request.Body, declared, cancellationToken);
        await log.RecordAsync(principal?.CredentialId ?? "-", principal?.Name ?? "-", result.Success ? "AgentDeployStaged" : "AgentDeployRejected",
            result.Release?.Id ?? "-", result.Success ? 200 : 400,
            result.Success ? $"Sequence {deployments.LastOperation}; project '{result.Release!.ProjectId}'." : result.Error ?? "The package was refused.", cancellationToken);
        return result.Success ? Results.Ok(result) : Results.BadRequest(result);
    }).RequireCapability(AgentCapability.Deploy);

    app.MapPost("/api/management/projects/{releaseId}/activate", async (string releaseId, RuntimeActivationRequest? request, HttpContext context, RuntimeDeploymentManager deployments, AgentAuditLog log, CancellationToken cancellationToken) =>
    {
        // An absent activation body is replaced by a default request.
        var result = await deployments.ActivateAsync(releaseId, request ?? new RuntimeActivationRequest(), cancellationToken);
        var principal = AgentSecurityNames.GetAgentPrincipal(context);
        await log.RecordAsync(principal?.CredentialId ?? "-", principal?.Name ?? "-", result.Success ? "AgentActivated" : "AgentActivationRejected", releaseId, result.Success ? 200 : 400, result.Message, cancellationToken);
        return result.Success ? Results.Ok(result) : Results.BadRequest(result);
    }).RequireCapability(AgentCapability.Deploy);

    app.MapPost("/api/management/engine/start", async (HttpContext context, RuntimeDeploymentManager deployments, AgentAuditLog log, CancellationToken cancellationToken) =>
    {
        var result = await deployments.StartCurrentAsync(cancellationToken);
        // Engine control always answers 200 and audits with status 200, whatever result the
        // manager returns.
        await RecordEngineAuditAsync(context, log, "AgentEngineStarted", "start", result.ProcessId, cancellationToken);
        return Results.Ok(result);
    }).RequireCapability(AgentCapability.ControlRuntime);

    app.MapPost("/api/management/engine/stop", async (HttpContext context, RuntimeDeploymentManager deployments, AgentAuditLog log, CancellationToken cancellationToken) =>
    {
        var result = await deployments.StopAsync(cancellationToken);
        await RecordEngineAuditAsync(context, log, "AgentEngineStopped", "stop", result.ProcessId, cancellationToken);
        return Results.Ok(result);
    }).RequireCapability(AgentCapability.ControlRuntime);

    app.MapPost("/api/management/engine/restart", async (HttpContext context, RuntimeDeploymentManager deployments, AgentAuditLog log, CancellationToken cancellationToken) =>
    {
        var result = await deployments.RestartAsync(cancellationToken);
        await RecordEngineAuditAsync(context, log, "AgentEngineRestarted", "restart", result.ProcessId, cancellationToken);
        return Results.Ok(result);
    }).RequireCapability(AgentCapability.ControlRuntime);

    app.MapPost("/api/management/projects/rollback", async (HttpContext context, RuntimeDeploymentManager deployments, AgentAuditLog log, CancellationToken cancellationToken) =>
    {
        var result = await deployments.RollbackAsync(cancellationToken);
        var principal = AgentSecurityNames.GetAgentPrincipal(context);
        await log.RecordAsync(principal?.CredentialId ?? "-", principal?.Name ?? "-", result.Success ? "AgentRolledBack" : "AgentRollbackRejected", result.ActiveReleaseId ?? "-", result.Success ? 200 : 400, result.Message, cancellationToken);
        return result.Success ? Results.Ok(result) : Results.BadRequest(result);
    }).RequireCapability(AgentCapability.Rollback);

    app.MapPost("/api/management/runtime/console-link", async (HttpContext context, RuntimeEngineController engine, AgentAuditLog log, CancellationToken cancellationToken) =>
    {
        var principal = AgentSecurityNames.RequireAgentPrincipal(context);

        // A credential holding any of Deploy, ControlRuntime or Administer gets a null scope,
        // meaning full console access. One holding only IssueConsoleLink and Status gets
        // "Runtime.View, Runtime.ViewHistory".
        var elevated = principal.Capabilities & (AgentCapability.Deploy | AgentCapability.ControlRuntime | AgentCapability.Administer);
        var scope = elevated != 0 ? null : "Runtime.View, Runtime.ViewHistory";

        using var content = new StringContent(JsonSerializer.Serialize(new { permissions = scope }), Encoding.UTF8, "application/json");
        var call = await engine.CallRuntimeAsync(HttpMethod.Post, "api/auth/console-link", content, cancellationToken);
        if (!call.Success)
        {
            await log.RecordAsync(principal.CredentialId, principal.Name, "AgentConsoleLinkRejected", "console-link", call.StatusCode, call.Error ?? call.Body, cancellationToken);
            return Results.Json(new { error = call.Error ?? "The Runtime refused to issue a console link." },
                statusCode: call.StatusCode == StatusCodes.Status409Conflict ? StatusCodes.Status409Conflict : StatusCodes.Status502BadGateway);
        }

        // Missing fields degrade rather than fail: no "token" gives a null code, and no
        // "expiresInSeconds" gives 0.
        using var document = JsonDocument.Parse(call.Body);
        var code = document.RootElement.TryGetProperty("token", out var codeElement) ? codeElement.GetString() : null;
        var lifetimeSeconds = document.RootElement.TryGetProperty("expiresInSeconds", out var lifetimeElement) ? lifetimeElement.GetDouble() : 0;
        // The reported scope prefers the Runtime's permissions array and otherwise falls back to
        // the requested scope, or to the full console when that was null.
        var granted = document.RootElement.TryGetProperty("permissions", out var permissions) && permissions.ValueKind == JsonValueKind.Array
            ? string.Join(", ", permissions.EnumerateArray().Select(item => item.GetString()))
            : scope ?? "the full local console";
        // The lifetime is formatted with no decimals, so 299.6 seconds is logged as 300.
        await log.RecordAsync(principal.CredentialId, principal.Name, "AgentConsoleLinkIssued", "console-link", 200, $"One-time link valid for {lifetimeSeconds:0} seconds; scope {granted}.", cancellationToken);

        return Results.Ok(new
        {
            code,
            lifetimeSeconds,
            permissions = granted,
            redeemPath = "/api/auth/console?console=" + Uri.EscapeDataString(code ?? string.Empty),
            limitation = "The Runtime only accepts a console session from its own loopback interface."
        });
    }).RequireCapability(AgentCapability.IssueConsoleLink);

    app.MapGet("/api/management/runtime/diagnostics", async (RuntimeEngineController engine, CancellationToken cancellationToken) =>
    {
        var call = await engine.CallRuntimeAsync(HttpMethod.Get, "api/diagnostics/runtime", null, cancellationToken);
        // ForwardResult relays the Runtime's JSON on success or wraps its error with its status
        // code.
        return ForwardResult(call);
    }).RequireCapability(AgentCapability.Diagnostics);

    app.MapGet("/api/management/runtime/diagnostics/protocols", async (RuntimeEngineController engine, CancellationToken cancellationToken) =>
    {
        var call = await engine.CallRuntimeAsync(HttpMethod.Get, "api/diagnostics/protocols", null, cancellationToken);
        return ForwardResult(call);
    }).RequireCapability(AgentCapability.Diagnostics);

    // Blocks until the host shuts down, and only then reaches the final exit code of 0.
    await app.RunAsync();
    return 0;
}

// On success the Runtime's body is returned verbatim as application/json; on failure the Runtime's
// own status code is kept, with a default message if it gave no error.
static IResult ForwardResult((bool Success, string Body, int StatusCode, string? Error) call) =>
    call.Success
        ? Results.Content(call.Body, "application/json")
        : Results.Json(new { error = call.Error ?? "The Runtime refused the request." }, statusCode: call.StatusCode);

// Shared by start, stop and restart. It always records status 200 and notes either the process id
// or that no Runtime process is running.
static async Task RecordEngineAuditAsync(HttpContext context, AgentAuditLog log, string action, string operation, int? processId, CancellationToken cancellationToken)
{
    var principal = AgentSecurityNames.GetAgentPrincipal(context);
    await log.RecordAsync(principal?.CredentialId ?? "-", principal?.Name ?? "-", action, operation, 200, processId is null ? "No Runtime process is running." : $"Runtime process {processId}.", cancellationToken);
}

static bool IsLoopback(string host) =>
    host == "localhost" || host == "127.0.0.1" || host == "[::1]" || host == "::1" || (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
