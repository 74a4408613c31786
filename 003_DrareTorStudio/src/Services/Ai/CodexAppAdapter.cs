/*
 * Adapts the packaged Codex desktop application to the external AI client contract. The
 * application's identity comes either from a non-blank override (a constructor argument or an
 * environment variable) or from the first package in the catalog whose id starts with the prefix.
 * Detect and OpenApplicationAsync both go through that lookup. Opening a project, creating a
 * session and configuring a project never act and only return a not-supported result with an
 * explanation. Every method completes synchronously through Task.FromResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DrareTor.Studio.Services.Ai;

/// <summary>
/// The OpenAI Codex desktop application, started from its package identity.
///
/// A packaged application cannot be handed a project folder from outside, and the
/// connector that lets it work on DrareTor projects is its own per-user
/// configuration, which this module does not own. So both of those are reported
/// as unsupported, with the reason, rather than performed or imitated.
/// </summary>
public sealed class CodexAppAdapter : IExternalAiClientAdapter
{
  /// <summary>
  /// The package family of the current application.
  /// </summary>
  public const string AumidPrefix = "OpenAI.Codex_";

  /// <summary>
  /// Name of the environment variable that, when set, supplies the application id directly.
  /// </summary>
  public const string OverrideVariable = "DRARETOR_CODEX_APP";

  private readonly PackagedApplicationCatalog _applications;
  private readonly string? _override;

  /// <summary>
  /// Describes what the Studio may offer for this client: opening the application is supported,
  /// while opening a project, creating a session and deep links are not.
  /// </summary>
  public ExternalAiClientCapabilities Capabilities { get; } = new(
      SupportsMcp: true,
      SupportsProjectFolder: true,
      SupportsProjectConfiguration: false,
      SupportsMachineConfiguration: false,
      SupportsOpenApplication: true,
      SupportsOpenProject: false,
      SupportsCreateSession: false,
      SupportsDeepLink: false,
      SupportsAutomaticProjectRouting: true);

  public CodexAppAdapter(PackagedApplicationCatalog? applications = null, string? overrideAumid = null)
  {
    _applications = applications ?? new PackagedApplicationCatalog();
    // A constructor argument takes precedence over the environment variable; the variable is read
    // once, here.
    _override = overrideAumid ?? Environment.GetEnvironmentVariable(OverrideVariable);
  }

  public string Id => "codex-app";

  public string DisplayNameKey => "ExternalAiClientCodexApp";

  public ExternalAiClientDetection Detect()
  {
    var application = Resolve();
    return application is null
        ? ExternalAiClientDetection.Missing("The Codex application is not installed for this user.")
        : ExternalAiClientDetection.Detected(
            application.AppUserModelId,
            application.DisplayName,
            "Codex desktop application");
  }

  public Task<ExternalAiClientActionResult> OpenApplicationAsync(CancellationToken cancellationToken = default)
  {
    var application = Resolve();
    // A missing application produces a failed result instead of an exception; otherwise the
    // catalog's start result is returned unchanged.
    return Task.FromResult(
        application is null
            ? ExternalAiClientActionResult.Failed(
                "The Codex application is not installed, so it was not opened.", detail: null)
            : _applications.Start(application.AppUserModelId));
  }

  public Task<ExternalAiClientActionResult> OpenProjectAsync(string workspaceRoot, CancellationToken cancellationToken = default)
  {
    // The workspace root is passed as the result's detail.
    return Task.FromResult(ExternalAiClientActionResult.NotSupported(
        "The Codex application cannot be told to open a folder from outside. "
        + "Open it yourself and choose the project folder; DrareTor has already "
        + "prepared that folder for it.",
        workspaceRoot));
  }

  public Task<ExternalAiClientActionResult> CreateSessionAsync(string workspaceRoot, CancellationToken cancellationToken = default)
  {
    return Task.FromResult(ExternalAiClientActionResult.NotSupported(
        "The Codex application does not let another program start a session. "
        + "Start a new session in the application after opening the project folder.",
        workspaceRoot));
  }

  public Task<ExternalAiClientActionResult> ConfigureProjectAsync(string workspaceRoot, CancellationToken cancellationToken = default)
  {
    return Task.FromResult(ExternalAiClientActionResult.NotSupported(
        "The Codex application reads the connector from the user's own Codex "
        + "configuration; the project folder needs nothing extra. "
        + "Prepare the workspace to write the project marker and the instructions.",
        workspaceRoot));
  }

  private PackagedApplication? Resolve()
  {
    // An override is used without checking the catalog and is given the fixed display name
    // "Codex", so detection reports it as present even when no matching package is installed.
    if (!string.IsNullOrWhiteSpace(_override))
    {
      return new PackagedApplication(_override, "Codex");
    }

    return _applications.FindByPrefix(AumidPrefix);
  }
}
