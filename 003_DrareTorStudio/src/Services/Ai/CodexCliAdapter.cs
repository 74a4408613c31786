/*
 * Adapts the Codex command line client to the external AI client contract. Detection and launching
 * go through CodexLaunchService; machine setup registers the connector path in Codex's
 * configuration file through CodexRegistration. Project setup only checks that the folder carries
 * a DrareTor workspace marker, and opening a project and creating a session both start Codex in
 * that folder. The connector and config paths are delegates, so a caller can supply its own paths
 * in place of the defaults. Each method returns a finished task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DrareTor.Agent.Contracts;
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.Services.Codex;

namespace DrareTor.Studio.Services.Ai;

/// <summary>
/// OpenAI Codex in its command line form, against a prepared project folder.
///
/// This is the path Codex's own documentation offers: register the DrareTor
/// connector with Codex, then start a session in the project folder. Registration
/// writes Codex's own per-user configuration. Missing Codex is a normal state and
/// every operation that needs it reports that rather than failing.
/// </summary>
public sealed class CodexCliAdapter : IExternalAiClientAdapter
{
  private readonly CodexLaunchService _launch;
  /// <summary>
  /// Read at call time; by default it is resolved from the application's base directory.
  /// </summary>
  private readonly Func<string?> _connectorPath;
  private readonly Func<string> _configPath;

  /// <summary>
  /// Opening an application window is the one launch action it cannot do; project and machine
  /// configuration, opening a project and creating a session are all supported.
  /// </summary>
  public ExternalAiClientCapabilities Capabilities { get; } = new(
      SupportsMcp: true,
      SupportsProjectFolder: true,
      SupportsProjectConfiguration: true,
      SupportsMachineConfiguration: true,
      SupportsOpenApplication: false,
      SupportsOpenProject: true,
      SupportsCreateSession: true,
      SupportsDeepLink: false,
      SupportsAutomaticProjectRouting: true);

  public CodexCliAdapter(
      CodexLaunchService? launch = null,
      Func<string?>? connectorPath = null,
      Func<string>? configPath = null)
  {
    _launch = launch ?? new CodexLaunchService();
    _connectorPath = connectorPath ?? (() => CodexConnectorPath.Resolve(AppContext.BaseDirectory));
    _configPath = configPath ?? CodexRegistration.ResolveConfigPath;
  }

  public string Id => "codex-cli";

  public string DisplayNameKey => "ExternalAiClientCodexCli";

  public ExternalAiClientDetection Detect()
  {
    // A missing installation is reported as Missing and is not an error; when found, the path and
    // kind name make up the detection.
    var installation = _launch.Locate();
    return installation is null
        ? ExternalAiClientDetection.Missing("The Codex command line client was not found.")
        : ExternalAiClientDetection.Detected(
            installation.Path,
            installation.KindName,
            $"Codex CLI ({installation.KindName})");
  }

  public Task<ExternalAiClientActionResult> ConfigureMachineAsync(CancellationToken cancellationToken = default)
  {
    // A blank or null connector path stops here with a failed result, before any configuration
    // file is touched.
    var connector = _connectorPath();
    if (string.IsNullOrWhiteSpace(connector))
    {
      return Task.FromResult(ExternalAiClientActionResult.Failed(
          "The DrareTor connector was not found beside Studio, so nothing was registered.", detail: null));
    }

    // The registration's success flag picks Done or Failed; both carry its message and config
    // path.
    var result = CodexRegistration.Register(connector, _configPath());
    return Task.FromResult(result.Success
        ? ExternalAiClientActionResult.Done(result.Message, result.ConfigPath)
        : ExternalAiClientActionResult.Failed(result.Message, result.ConfigPath));
  }

  public Task<ExternalAiClientActionResult> ConfigureProjectAsync(string workspaceRoot, CancellationToken cancellationToken = default)
  {
    // A folder without a readable workspace marker fails. With one, nothing is written, and the
    // result points at the workspace context path.
    var marker = AgentProjectWorkspace.Read(workspaceRoot);
    if (marker is null)
    {
      return Task.FromResult(ExternalAiClientActionResult.Failed(
          "This folder is not prepared as a DrareTor workspace yet.", workspaceRoot));
    }

    return Task.FromResult(ExternalAiClientActionResult.Done(
        "The project folder is what the Codex client needs: a session started in it finds the project.",
        AgentProjectWorkspace.ContextPath(workspaceRoot)));
  }

  public Task<ExternalAiClientActionResult> OpenApplicationAsync(CancellationToken cancellationToken = default)
  {
    // The command line client has no window of its own; reporting that is more
    // useful than starting a shell and pretending it is an application.
    return Task.FromResult(ExternalAiClientActionResult.NotSupported(
        "The Codex command line client runs in a project folder rather than as an application; use Open project."));
  }

  /// <summary>
  /// Opening a project and starting a session both resolve to one console launch in the folder.
  /// </summary>
  public Task<ExternalAiClientActionResult> OpenProjectAsync(string workspaceRoot, CancellationToken cancellationToken = default) =>
      LaunchAsync(workspaceRoot, cancellationToken);

  public Task<ExternalAiClientActionResult> CreateSessionAsync(string workspaceRoot, CancellationToken cancellationToken = default) =>
      LaunchAsync(workspaceRoot, cancellationToken);

  public string? McpConfigurationHint(string workspaceRoot) => null;

  private Task<ExternalAiClientActionResult> LaunchAsync(string workspaceRoot, CancellationToken cancellationToken)
  {
    // No instance id is passed; the launch targets the workspace folder only.
    var outcome = _launch.Launch(instanceId: null, projectPathOrDirectory: workspaceRoot);
    // The launch plan is preferred as the detail, and the error is used only when the plan is
    // empty. For example, a failed launch with a plan still shows the plan as its detail, while
    // the message comes from the error or a generic fallback.
    var detail = outcome.Plan.Length > 0 ? outcome.Plan : outcome.Error;
    return Task.FromResult(outcome.Started
        ? ExternalAiClientActionResult.Done(
            "Codex was started in a console of its own, in the project folder.", detail)
        : ExternalAiClientActionResult.Failed(outcome.Error ?? "Codex was not started.", detail));
  }
}
