using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.Services.Codex;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Ai;

/// <summary>
/// What an AI client can do when driven from DrareTor.
/// </summary>
public sealed record ExternalAiClientCapabilities(
    bool SupportsMcp,
    bool SupportsProjectFolder,
    bool SupportsProjectConfiguration,
    bool SupportsMachineConfiguration,
    bool SupportsOpenApplication,
    bool SupportsOpenProject,
    bool SupportsCreateSession,
    bool SupportsDeepLink,
    bool SupportsAutomaticProjectRouting);

/// <summary>
/// Whether a client is installed, and which one was found if so.
/// </summary>
public sealed record ExternalAiClientDetection(bool Found, string Executable, string Version, string Detail)
{
    public static ExternalAiClientDetection Missing(string detail) => new(false, null, null, detail);

    public static ExternalAiClientDetection Detected(string executable, string version = null, string detail = null)
        => new(true, executable, version, detail);
}

/// <summary>
/// The outcome of an attempt to change something on the user's machine.
/// "Not supported" is a result, not an error: it is what a client that
/// lacks a capability answers from the corresponding method.
/// </summary>
public sealed record ExternalAiClientActionResult(bool Success, bool Supported, string Message, string Detail = null)
{
    public static ExternalAiClientActionResult Done(string message, string detail = null)
        => new(true, true, message, detail);

    public static ExternalAiClientActionResult Failed(string message, string detail = null)
        => new(false, true, message, detail);

    public static ExternalAiClientActionResult NotSupported(string message, string detail = null)
        => new(false, false, message, detail);
}

/// <summary>
/// Connects DrareTor to an AI client. Every action has a default that
/// reports it as not supported, so an adapter implements only what its
/// client can actually do.
/// </summary>
public interface IExternalAiClientAdapter
{
    string Id { get; }
    string DisplayNameKey { get; }
    ExternalAiClientCapabilities Capabilities { get; }

    /// <summary>
    /// Whether the client is installed and DrareTor can reach it.
    /// </summary>
    ExternalAiClientDetection Detect();

    /// <summary>
    /// Writes the client's user-level configuration, where it has one.
    /// </summary>
    Task<ExternalAiClientActionResult> ConfigureMachineAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(ExternalAiClientActionResult.NotSupported(
            "This client has no user-level configuration DrareTor can write."));

    /// <summary>
    /// Prepares the chosen project folder for the client, where it needs that.
    /// </summary>
    Task<ExternalAiClientActionResult> ConfigureProjectAsync(string workspaceRoot, CancellationToken cancellationToken = default)
        => Task.FromResult(ExternalAiClientActionResult.NotSupported(
            "This client needs no per-project configuration; the project folder is prepared for every client."));

    /// <summary>
    /// Starts the client itself.
    /// </summary>
    Task<ExternalAiClientActionResult> OpenApplicationAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(ExternalAiClientActionResult.NotSupported(
            "This client cannot be opened from DrareTor."));

    /// <summary>
    /// Opens the client at the chosen folder.
    /// </summary>
    Task<ExternalAiClientActionResult> OpenProjectAsync(string workspaceRoot, CancellationToken cancellationToken = default)
        => Task.FromResult(ExternalAiClientActionResult.NotSupported(
            "This client cannot be told to open a folder from outside; open it yourself and choose the folder."));

    /// <summary>
    /// Starts a chat for the chosen folder in the client itself.
    /// </summary>
    Task<ExternalAiClientActionResult> CreateSessionAsync(string workspaceRoot, CancellationToken cancellationToken = default)
        => Task.FromResult(ExternalAiClientActionResult.NotSupported(
            "This client does not let another program start a session; start one in the client."));

    /// <summary>
    /// The connector entry this client would use, as text to show the
    /// operator. Returns null when there is none to show.
    /// </summary>
    string McpConfigurationHint(string workspaceRoot) => null;
}

/// <summary>
/// Holds the clients DrareTor can talk to and lets later code ask which
/// are present on this machine.
/// </summary>
public sealed class ExternalAiClientRegistry
{
    private readonly List<IExternalAiClientAdapter> _adapters;

    public ExternalAiClientRegistry(IEnumerable<IExternalAiClientAdapter> adapters)
    {
        _adapters = adapters?.ToList() ?? throw new ArgumentNullException(nameof(adapters));
        if (_adapters.Count == 0)
        {
            throw new ArgumentException("A client registry with no clients is not a registry.");
        }
    }

    public IReadOnlyList<IExternalAiClientAdapter> Adapters => _adapters;

    public IExternalAiClientAdapter Find(string id)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : _adapters.FirstOrDefault(adapter => string.Equals(adapter.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// The client a chat opens with before the operator has chosen one:
    /// the first installed one in registration order, or else the last
    /// registered client.
    /// </summary>
    public IExternalAiClientAdapter Default()
        => _adapters.FirstOrDefault(adapter => adapter.Detect().Found)
           ?? _adapters[_adapters.Count - 1];
}

/// <summary>
/// The clients DrareTor knows how to reach.
/// </summary>
public static class ExternalAiClients
{
    public static ExternalAiClientRegistry Default(
        PackagedApplicationCatalog applications = null,
        CodexLaunchService launch = null,
        Func<string> connectorPath = null,
        string harnessHome = null)
    {
        var catalog = applications ?? new PackagedApplicationCatalog();
        return new ExternalAiClientRegistry(new IExternalAiClientAdapter[]
        {
            new CodexAppAdapter(catalog),
            new CodexCliAdapter(launch, connectorPath),
            new DeepSeekHarnessAdapter(catalog, harnessHome),
            new GenericMcpClientAdapter(connectorPath),
        });
    }
}

/// <summary>
/// A client whose configuration format DrareTor does not write.
///
/// The connector program and the tools stay in DrareTor. This adapter
/// does not edit the client's own settings; the entry to add is shown
/// instead.
/// </summary>
public sealed class GenericMcpClientAdapter : IExternalAiClientAdapter
{
    private readonly Func<string> _connectorPath;

    public ExternalAiClientCapabilities Capabilities { get; } = new(
        SupportsMcp: true,
        SupportsProjectFolder: true,
        SupportsProjectConfiguration: false,
        SupportsMachineConfiguration: false,
        SupportsOpenApplication: false,
        SupportsOpenProject: false,
        SupportsCreateSession: false,
        SupportsDeepLink: false,
        SupportsAutomaticProjectRouting: true);

    public GenericMcpClientAdapter(Func<string> connectorPath = null)
    {
        _connectorPath = connectorPath
                         ?? (() => CodexConnectorPath.Resolve(AppContext.BaseDirectory));
    }

    public string Id => "generic-mcp";

    public string DisplayNameKey => "ExternalAiClientGenericMcp";

    public ExternalAiClientDetection Detect()
        => ExternalAiClientDetection.Missing("Another MCP client is configured by hand; there is nothing to detect.");

    public string McpConfigurationHint(string workspaceRoot)
    {
        var connector = _connectorPath();
        if (string.IsNullOrWhiteSpace(connector))
        {
            return null;
        }

        string workspace;
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            workspace = AgentWorkspacePath.Canonicalize(workspaceRoot) ?? workspaceRoot;
        }
        else
        {
            workspace = "<project folder>";
        }

        return string.Join(Environment.NewLine,
            $"command: {connector}",
            $"args:    ['--workspace', '{workspace}']",
            "transport: stdio",
            "tools:   mcp__draretor__<Tool>  (names vary by client; the server name is draretor)");
    }

    public Task<ExternalAiClientActionResult> ConfigureMachineAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(ExternalAiClientActionResult.NotSupported(
            "DrareTor does not know this client's configuration format, so it writes nothing. Add the connector command shown in the technical details to that client's MCP servers."));
}
