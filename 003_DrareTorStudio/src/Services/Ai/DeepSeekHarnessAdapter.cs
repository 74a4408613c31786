/*
 * Finds DeepSeek Harness on this machine and registers the DrareTor connector with it as an MCP
 * server. Detection checks three places in turn: the packaged application catalog, a `dsh`
 * executable on PATH, and the harness home folder. Machine configuration follows a fixed order: it
 * checks the home, the connector and the default profile's patch file before it reads anything. It
 * writes to that file only when the file is still an empty template. Otherwise it reports the
 * entry for the user to add. The home folder comes from an override fixed at construction, and
 * both detection and configuration read it through `HarnessHome`.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrareTor.Agent.Contracts;
using DrareTor.Studio.Services.Agent;

namespace DrareTor.Studio.Services.Ai;

/// <summary>
/// DeepSeek Harness assembled at its documented extension point: the MCP client
/// plugin found in a harness profile, driving this machine's DrareTor connector.
///
/// The harness is located, never changed: its home is read from the
/// <c>DSH_HOME</c> variable with <c>~/.dsh</c> beside it, its application from
/// the package list, and its command line client on the path. Everything
/// DrareTor writes lands in <c>profiles/&lt;profile&gt;/cordis.patch.yml</c>, the
/// file the harness documents as the place plugins go. A file that already holds
/// entries is never rewritten — parsing and re-emitting it would destroy the lines
/// that are not DrareTor's, so that case is reported with the entry to add.
/// </summary>
public sealed class DeepSeekHarnessAdapter : IExternalAiClientAdapter
{
  /// <summary>
  /// Read once in the constructor, so a change to this variable after the adapter is built has no
  /// effect.
  /// </summary>
  public const string HomeVariable = "DSH_HOME";

  /// <summary>
  /// The profile a registration targets when the caller names none.
  /// </summary>
  public const string DefaultProfile = "web";

  /// <summary>
  /// Gives both detection and `OpenApplicationAsync` their lookup and start of the installed
  /// application.
  /// </summary>
  private readonly PackagedApplicationCatalog _applications;
  /// <summary>
  /// Either the constructor argument or the environment variable; a null or whitespace value makes
  /// `HarnessHome` fall back to `~/.dsh`.
  /// </summary>
  private readonly string? _homeOverride;
  /// <summary>
  /// Checked before PATH in `FindCli`, but only when that file exists.
  /// </summary>
  private readonly string? _cliOverride;

  /// <summary>
  /// Open project and create session are false, matching the methods below that answer
  /// NotSupported.
  /// </summary>
  public ExternalAiClientCapabilities Capabilities { get; } = new(
      SupportsMcp: true,
      SupportsProjectFolder: true,
      SupportsProjectConfiguration: true,
      SupportsMachineConfiguration: true,
      SupportsOpenApplication: true,
      SupportsOpenProject: false,
      SupportsCreateSession: false,
      SupportsDeepLink: false,
      SupportsAutomaticProjectRouting: true);

  public DeepSeekHarnessAdapter(
      PackagedApplicationCatalog? applications = null,
      string? harnessHome = null,
      string? cliPath = null)
  {
    _applications = applications ?? new PackagedApplicationCatalog();
    // An explicit `harnessHome` argument wins over `DSH_HOME`, even when the variable is set.
    _homeOverride = harnessHome ?? Environment.GetEnvironmentVariable(HomeVariable);
    _cliOverride = cliPath;
  }

  public string Id => "deepseek-harness";

  public string DisplayNameKey => "ExternalAiClientDeepSeekHarness";

  /// <summary>
  /// The folder the harness keeps its profiles, sessions and patches in.
  /// </summary>
  public string HarnessHome
  {
    get
    {
      if (!string.IsNullOrWhiteSpace(_homeOverride))
      {
        return _homeOverride;
      }

      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dsh");
    }
  }

  public ExternalAiClientDetection Detect()
  {
    // All three probes run up front, and the first match decides the result. For example, with no
    // packaged app but `dsh.cmd` on PATH, the result names that file with no version.
    var application = _applications.FindByPrefix("DeepSeek Harness", "electron.app.DeepSeek Harness");
    var cli = FindCli();
    var home = HarnessHome;

    if (application is not null)
    {
      return ExternalAiClientDetection.Detected(
          application.AppUserModelId, application.DisplayName, "DeepSeek Harness desktop application");
    }

    if (cli is not null)
    {
      return ExternalAiClientDetection.Detected(cli, version: null, "DeepSeek Harness command line");
    }

    if (home is not null && Directory.Exists(home))
    {
      return ExternalAiClientDetection.Detected(home, version: null, "DeepSeek Harness home");
    }

    return ExternalAiClientDetection.Missing("DeepSeek Harness was not found on this machine.");
  }

  public Task<ExternalAiClientActionResult> ConfigureMachineAsync(CancellationToken cancellationToken = default)
  {
    var home = HarnessHome;
    if (home is null || !Directory.Exists(home))
    {
      return Task.FromResult(ExternalAiClientActionResult.Failed(
          "The DeepSeek Harness home was not found, so nothing was configured.", detail: null));
    }

    var connector = DrareTorConnectorLocation.Path();
    if (connector is null)
    {
      return Task.FromResult(ExternalAiClientActionResult.Failed(
          "The DrareTor connector was not found beside Studio, so nothing was configured.", detail: null));
    }

    // Always the "web" profile, for example `~/.dsh/profiles/web/cordis.patch.yml`; the caller
    // cannot pick another.
    var profile = Path.Combine(home, "profiles", DefaultProfile);
    var patch = Path.Combine(profile, "cordis.patch.yml");
    // A missing patch file is reported as a failure; this method never creates it.
    if (!File.Exists(patch))
    {
      return Task.FromResult(ExternalAiClientActionResult.Failed(
          "The harness profile has no patch file to add a server to.", patch));
    }

    string content;
    try
    {
      content = File.ReadAllText(patch);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      return Task.FromResult(ExternalAiClientActionResult.Failed(
          "The harness profile could not be read.", exception.Message));
    }

    if (!IsPristineTemplate(content) && !content.Contains("id: mcp-draretor", StringComparison.Ordinal))
    {
      // The file already holds the user's own entries. The harness documents no
      // way to assemble the list without re-emitting it, so its lines are left
      // alone and the entry is handed over to be added by hand.
      return Task.FromResult(ExternalAiClientActionResult.NotSupported(
          "Your harness profile already contains your own entries, so DrareTor "
          + "left it alone. Add this entry yourself, under config: transport stdio.",
          McpConfigurationHint(null)));
    }

    // An ordinal substring test, so the profile counts as configured wherever that exact text
    // appears in the file.
    if (content.Contains("id: mcp-draretor", StringComparison.Ordinal))
    {
      return Task.FromResult(ExternalAiClientActionResult.Done(
          "The DrareTor connector is already configured for DeepSeek Harness.", patch));
    }

    try
    {
      // Removes every line that is only "[]", so the template's empty list gives way to a list
      // holding the entry. For "# note\n[]\n" this keeps "# note", trims the trailing whitespace
      // and appends a newline, the entry and a newline.
      var updated = string.Join("\n", content.Split('\n').Where(line => line.Trim() != "[]")).TrimEnd() + Environment.NewLine + Entry(connector) + Environment.NewLine;
      // Writes UTF-8 with no byte order mark.
      File.WriteAllText(patch, updated, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      return Task.FromResult(ExternalAiClientActionResult.Failed(
          "The harness profile could not be written.", exception.Message));
    }

    return Task.FromResult(ExternalAiClientActionResult.Done(
        "The DrareTor connector was added to the DeepSeek Harness profile. "
        + "Restart the harness to load it.",
        patch));
  }

  /// <summary>
  /// Only checks that the workspace marker can be read; nothing is written for the harness. On
  /// success it points at the workspace context file.
  /// </summary>
  public Task<ExternalAiClientActionResult> ConfigureProjectAsync(string workspaceRoot, CancellationToken cancellationToken = default)
  {
    var marker = AgentProjectWorkspace.Read(workspaceRoot);
    if (marker is null)
    {
      return Task.FromResult(ExternalAiClientActionResult.Failed(
          "This folder is not prepared as a DrareTor workspace yet.", workspaceRoot));
    }

    return Task.FromResult(ExternalAiClientActionResult.Done(
        "The project folder is prepared. Start a session in it and the connector finds the project.",
        AgentProjectWorkspace.ContextPath(workspaceRoot)));
  }

  public Task<ExternalAiClientActionResult> OpenApplicationAsync(CancellationToken cancellationToken = default)
  {
    var application = _applications.FindByPrefix("DeepSeek Harness", "electron.app.DeepSeek Harness");
    if (application is null)
    {
      return Task.FromResult(ExternalAiClientActionResult.Failed(
          "The DeepSeek Harness application is not installed, so it was not opened.", detail: null));
    }

    // The catalog's start result is passed back unchanged, failure included.
    return Task.FromResult(_applications.Start(application.AppUserModelId));
  }

  public Task<ExternalAiClientActionResult> OpenProjectAsync(string workspaceRoot, CancellationToken cancellationToken = default)
  {
    return Task.FromResult(ExternalAiClientActionResult.NotSupported(
        "DeepSeek Harness cannot be told to open a folder from outside. Open it "
        + "yourself and choose the project folder; DrareTor has already prepared "
        + "that folder for it.",
        workspaceRoot));
  }

  public Task<ExternalAiClientActionResult> CreateSessionAsync(string workspaceRoot, CancellationToken cancellationToken = default)
  {
    return Task.FromResult(ExternalAiClientActionResult.NotSupported(
        "DeepSeek Harness does not let another program start a session. Start a "
        + "new session in the harness after opening the project folder.",
        workspaceRoot));
  }

  /// <summary>
  /// Returns null when no connector is found. Otherwise it returns the same YAML entry `Entry`
  /// writes, but with the real workspace folder in args when one is given. A null or blank root
  /// gives "&lt;project folder&gt;". When canonicalizing returns null, the raw root is used
  /// instead.
  /// </summary>
  public string? McpConfigurationHint(string? workspaceRoot)
  {
    var connector = DrareTorConnectorLocation.Path();
    if (connector is null)
    {
      return null;
    }

    var folder = string.IsNullOrWhiteSpace(workspaceRoot)
        ? null
        : AgentWorkspacePath.Canonicalize(workspaceRoot) ?? workspaceRoot;
    var arguments = folder is null ? "<project folder>" : folder;

    return string.Join(
        Environment.NewLine,
        "- id: mcp-draretor",
        "  name: '@deepseek-ai/dsh-mcp-client'",
        "  config:",
        "    serverName: draretor",
        "    transport: stdio",
        "    command: " + connector,
        "    args: ['--workspace', '" + arguments + "']");
  }

  /// <summary>
  /// Wraps the connector path in single quotes so a path with spaces stays one YAML scalar. Args
  /// always carry the "&lt;project folder&gt;" placeholder, since the connector finds the project
  /// from the session folder.
  /// </summary>
  private string Entry(string connector)
  {
    return string.Join(
        Environment.NewLine,
        "- id: mcp-draretor",
        "  name: '@deepseek-ai/dsh-mcp-client'",
        "  config:",
        "    serverName: draretor",
        "    transport: stdio",
        "    command: '" + connector + "'",
        "    args: ['--workspace', '<project folder>']");
  }

  /// <summary>
  /// Ignores blank lines and lines starting with '#' after trimming.
  /// </summary>
  private static bool IsPristineTemplate(string content)
  {
    // A pristine template holds nothing but "[]", blank lines and comments.
    var lines = content
        .Split('\n')
        .Select(line => line.Trim())
        .Where(line => line.Length > 0 && !line.StartsWith('#'))
        .ToArray();
    // Exactly one remaining line, and it must be "[]". For "[]\n# note\n" the result is true. An
    // empty file leaves zero lines, so it is not pristine and gets the hand-edit answer.
    return lines.Length == 1 && lines[0] == "[]";
  }

  /// <summary>
  /// Returns the full path of the first match, or null.
  /// </summary>
  private string? FindCli()
  {
    if (!string.IsNullOrWhiteSpace(_cliOverride) && File.Exists(_cliOverride))
    {
      return _cliOverride;
    }

    var path = Environment.GetEnvironmentVariable("PATH");
    if (string.IsNullOrWhiteSpace(path))
    {
      return null;
    }

    // Splits on ';', the Windows PATH separator, keeping the PATH order. Within each folder,
    // `dsh.exe` is tried before `dsh.cmd` and `dsh.bat`.
    foreach (var folder in path.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      foreach (var name in new[] { "dsh.exe", "dsh.cmd", "dsh.bat" })
      {
        try
        {
          // Strips the double quotes that can surround a PATH entry. A folder containing
          // characters `Path.Combine` rejects throws `ArgumentException`, and the catch below
          // skips it.
          var candidate = Path.Combine(folder.Trim('"'), name);
          if (File.Exists(candidate))
          {
            return candidate;
          }
        }
        catch (ArgumentException)
        {
          // A malformed PATH entry is not a harness installation.
        }
      }
    }

    return null;
  }
}
