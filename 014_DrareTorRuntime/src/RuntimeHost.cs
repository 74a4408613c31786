/*
 * Builds a DrareTor ASP.NET Core web application bound to one project package and returns it
 * unstarted, together with the user bootstrap result. It first registers services in the
 * container: the package, a runtime instance identity, a shared SQLite store with its audit
 * services, the protocol drivers, the tag, alarm and HMI engines, and hosted services. It then
 * builds the app, initializes users through the resolved security state, and sets up the pipeline
 * in this order: response headers, authentication, security guards, authorization and endpoints. A
 * warning is logged when URLs expose cleartext HTTP beyond loopback.
 */
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.Runtime.Core;
using DrareTor.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DrareTor.Runtime;

/// <summary>Composes the complete local runtime host without opening sockets.</summary>
public static class RuntimeHost
{
    /// <summary>Builds, but does not start, a package-bound DrareTor runtime.</summary>
    public static async Task<RuntimeApplication> CreateApplicationAsync(
        RuntimeOptions options,
        RuntimePackage package,
        Action<WebApplicationBuilder>? configureHost = null,
        CancellationToken cancellationToken = default,
        IStorageProbe? storageProbe = null)
    {
        // Both arguments are dereferenced below, so a null throws before any builder exists.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(package);

        // Empty Args means the process command line does not feed builder configuration.
        WebApplicationBuilder builder = WebApplication.CreateBuilder(
            new WebApplicationOptions { Args = [] });
        // The callback runs before the runtime registrations. A later AddSingleton of the same
        // service type wins when that type is resolved singly, so these registrations take
        // precedence over the callback's.
        configureHost?.Invoke(builder);

        // This single store instance backs the security audit sink, the command audit service and
        // the container registration below, so all of them share runtime.db in DataDirectory.
        SqliteRuntimeStore store = new(Path.Combine(
            options.DataDirectory,
            "runtime.db"));
        RuntimeSecurityAuditSink securityAudit = new(store);

        string rendererActivationToken = RuntimeInternalControl.ReadToken();
        // The start time is captured when the application is built, not when it is run. The
        // version falls back to "unknown" when the assembly has none.
        RuntimeInstance instance = new(
            DateTimeOffset.UtcNow,
            typeof(RuntimeHost).Assembly.GetName().Version?.ToString() ?? "unknown",
            StableId.New("runtime"));
        CommandAuditService audit = new(store, Path.Combine(
            options.DataDirectory,
            "logs"));
        // Each audit entry carrying this identity ties back to this instance and to the package's
        // project id, content hash and schema version.
        RuntimeAuditIdentity runtimeIdentity = new(
            instance.InstanceId,
            instance.Version,
            package.Manifest.ProjectId,
            package.Manifest.ContentSha256,
            package.Manifest.ProjectSchemaVersion);
        builder.Services.AddSingleton(package);
        builder.Services.AddSingleton(instance);
        builder.Services.AddSingleton(audit);
        builder.Services.AddSingleton(runtimeIdentity);
        builder.Services.AddSingleton(new CommandContextFactory(
            audit,
            runtimeIdentity));
        // The with-expression copies the storage options and forces DataDirectory to the top-level
        // value, so storage settings point at the same directory as the database and logs.
        builder.Services.AddSingleton(options.Storage with
        {
            DataDirectory = options.DataDirectory
        });
        // Without an injected probe, the container constructs the file-system probe. With one,
        // that instance is used and its type name is recorded in StorageProbeOverride, or
        // "unknown" when FullName is null.
        if (storageProbe is null)
        {
            builder.Services.AddSingleton<IStorageProbe, FileSystemStorageProbe>();
        }
        else
        {
            builder.Services.AddSingleton(storageProbe);
            builder.Services.AddSingleton(new StorageProbeOverride(
                storageProbe.GetType().FullName ?? "unknown"));
        }

        builder.Services.AddSingleton<StorageMonitor>();
        // The hosted service resolves the StorageMonitor singleton, so the host and any consumer
        // of StorageMonitor share one object.
        builder.Services.AddHostedService(static services =>
            services.GetRequiredService<StorageMonitor>());
        // Factory lambdas run only on first resolution after Build, so SecurityAuthorizer does not
        // need to be registered before this point.
        builder.Services.AddSingleton(services => new TagEngine(
            package.Tags,
            services.GetRequiredService<DrareTor.Security.SecurityAuthorizer>(),
            services.GetRequiredService<CommandAuditService>(),
            services.GetRequiredService<RuntimeAuditIdentity>()));
        builder.Services.AddSingleton(services => new AlarmEngine(
            services.GetRequiredService<TagEngine>(),
            services.GetRequiredService<DrareTor.Security.SecurityAuthorizer>()));
        builder.Services.AddSingleton<SimulatorProtocolDriver>();
        builder.Services.AddSingleton<ModbusTcpProtocolDriver>();
        builder.Services.AddSingleton<OpcUaProtocolDriver>();
        // The interface registrations forward to the concrete singletons.
        // IEnumerable<IRuntimeProtocolDriver> therefore yields all three drivers, while the
        // command and probe enumerations contain only Modbus TCP and OPC UA, all as the same
        // instances. Resolving one interface singly returns the last registration, OPC UA.
        builder.Services.AddSingleton<IRuntimeProtocolDriver>(static services =>
            services.GetRequiredService<SimulatorProtocolDriver>());
        builder.Services.AddSingleton<IRuntimeProtocolDriver>(static services =>
            services.GetRequiredService<ModbusTcpProtocolDriver>());
        builder.Services.AddSingleton<IRuntimeProtocolDriver>(static services =>
            services.GetRequiredService<OpcUaProtocolDriver>());
        builder.Services.AddSingleton<IRuntimeCommandDriver>(static services =>
            services.GetRequiredService<ModbusTcpProtocolDriver>());
        builder.Services.AddSingleton<IRuntimeCommandDriver>(static services =>
            services.GetRequiredService<OpcUaProtocolDriver>());
        builder.Services.AddSingleton<IRuntimeProbeDriver>(static services =>
            services.GetRequiredService<ModbusTcpProtocolDriver>());
        builder.Services.AddSingleton<IRuntimeProbeDriver>(static services =>
            services.GetRequiredService<OpcUaProtocolDriver>());
        builder.Services.AddSingleton<RuntimeCommandService>();
        builder.Services.AddSingleton<RuntimeTagProbeService>();
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton(services => new HmiVariableStore(
            package.HmiVariables,
            services.GetRequiredService<SqliteRuntimeStore>(),
            services.GetRequiredService<DrareTor.Security.SecurityAuthorizer>()));
        // Queue length is passed as a delegate, so each read resolves the command service at call
        // time rather than when the hub is constructed.
        builder.Services.AddSingleton(services => new RuntimeValueHub(
            services.GetRequiredService<TagEngine>(),
            services.GetRequiredService<HmiVariableStore>(),
            package.Manifest.ProjectId,
            services.GetRequiredService<RuntimeInstance>().StartedUtc,
            services.GetRequiredService<RuntimeInstance>().Version,
            () => services.GetRequiredService<RuntimeCommandService>().QueueLength));
        builder.Services.AddSingleton<RuntimeActionExecutor>();
        builder.Services.AddSingleton<RuntimeCoordinator>();
        builder.Services.AddHostedService(services =>
            services.GetRequiredService<RuntimeCoordinator>());
        builder.Services.AddRuntimeSecurity(
            options,
            rendererActivationToken,
            securityAudit);

        WebApplication app = builder.Build();
        RuntimeSecurityState security =
            app.Services.GetRequiredService<RuntimeSecurityState>();
        // Users are initialized after Build but before the pipeline is configured. Cancellation
        // here aborts creation.
        BootstrapOutcome bootstrap = await security.Users
            .InitializeAsync(cancellationToken);
        // Headers are set before calling next, while the response has not started yet; once the
        // body starts, headers can no longer change.
        app.Use(async (HttpContext context, Func<Task> next) =>
        {
            context.Response.Headers.CacheControl =
                "no-store, no-cache, must-revalidate";
            context.Response.Headers.Pragma = "no-cache";
            context.Response.Headers.Expires = "0";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["X-Frame-Options"] = "DENY";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers["Content-Security-Policy"] =
                "default-src 'self'; style-src 'unsafe-inline'; " +
                "script-src 'unsafe-inline'; connect-src 'self'";
            if (context.Request.IsHttps)
            {
                // 31536000 seconds is 365 days. The header is sent only on HTTPS requests.
                context.Response.Headers.StrictTransportSecurity =
                    "max-age=31536000";
            }

            await next();
        });
        // With this order, the runtime guards see the authenticated user and run before
        // authorization policies are evaluated.
        app.UseAuthentication();
        app.UseRuntimeSecurityGuards();
        app.UseAuthorization();
        RuntimeEndpoints.MapRuntimeEndpoints(app);
        WarnAboutRemoteCleartext(app, options);

        return new RuntimeApplication(app, bootstrap, security);
    }

    private static void WarnAboutRemoteCleartext(
        WebApplication app,
        RuntimeOptions options)
    {
        // A certificate or an explicit insecure-login opt-in suppresses the warning.
        if (options.HttpsCertificatePath is not null ||
            options.AllowInsecureRemoteLogin)
        {
            return;
        }

        string[] remote = options.Urls.Split(
                ';',
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(static value => Uri.TryCreate(
                    value,
                    UriKind.Absolute,
                    out Uri? uri) &&
                !uri.Scheme.Equals(
                    Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase) &&
                (uri.Host is "0.0.0.0" or "::" or "*" or "+" or "localhost" ||
                 !System.Net.IPAddress.TryParse(uri.Host, out System.Net.IPAddress? address) ||
                 !System.Net.IPAddress.IsLoopback(address)))
            .ToArray();
        // When every URL is HTTPS, loopback or unparseable, nothing is logged.
        if (remote.Length == 0)
        {
            return;
        }

        app.Logger.LogWarning(
            "The HMI is configured on {Urls} without TLS. Remote browsers can load the interface but cannot sign in: a password is refused over cleartext from a non-loopback address. Configure --https-certificate to allow remote operators, or start with --security-allow-insecure-login to accept the risk explicitly.",
            string.Join(
                "; ",
                remote));
    }
}

/// <summary>Built host application and its bootstrap result.</summary>
public sealed record RuntimeApplication(
    WebApplication Application,
    BootstrapOutcome Bootstrap,
    RuntimeSecurityState Security);
