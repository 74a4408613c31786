using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DrareTor.Studio.Services.Agent;

/// <summary>How the located binary must be launched.</summary>
public enum CodexCliKind
{
    NativeExecutable,
    CommandWrapper,
    PowerShellScript
}

public sealed record CodexCliInstallation(string Path, CodexCliKind Kind)
{
    public string FileName => System.IO.Path.GetFileName(Path);

    public string KindName => Kind switch
    {
        CodexCliKind.NativeExecutable => "exe",
        CodexCliKind.CommandWrapper => "command wrapper",
        _ => "PowerShell script"
    };
}

/// <summary>
/// Finds the Codex CLI binary and works out how it must be launched.
/// </summary>
public sealed class CodexCliLocator
{
    /// <summary>Environment variable that overrides PATH discovery.</summary>
    public const string OverrideVariable = "DRARETOR_CODEX_CLI";

    private static readonly string[] CandidateNames = ["codex.exe", "codex.cmd", "codex.bat", "codex.ps1"];

    private readonly string? _override;
    private readonly IReadOnlyList<string> _pathDirectories;
    private readonly IReadOnlyList<string> _wellKnownDirectories;

    public CodexCliLocator(string? overridePath = null, string? pathVariable = null, string? appDataDirectory = null, string? localAppDataDirectory = null)
    {
        _override = overridePath ?? Environment.GetEnvironmentVariable(OverrideVariable);
        _pathDirectories = SplitPath(pathVariable ?? Environment.GetEnvironmentVariable("PATH"));

        string appData = appDataDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string localAppData = localAppDataDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _wellKnownDirectories =
        [
            System.IO.Path.Combine(appData, "npm"),
            System.IO.Path.Combine(localAppData, "Programs", "codex"),
            System.IO.Path.Combine(localAppData, "Programs", "Codex")
        ];
    }

    /// <summary>Returns the first usable installation, or <c>null</c> when Codex is not installed.</summary>
    public CodexCliInstallation? Locate()
    {
        if (!string.IsNullOrWhiteSpace(_override))
        {
            // An explicit override wins outright; a stale path is reported as "not installed"
            // rather than silently falling through to whatever else happens to be on PATH.
            return File.Exists(_override) ? Classify(_override) : null;
        }

        foreach (string directory in _pathDirectories.Concat(_wellKnownDirectories))
        {
            if (string.IsNullOrWhiteSpace(directory))
                continue;

            foreach (string name in CandidateNames)
            {
                string candidate;
                try
                {
                    candidate = System.IO.Path.Combine(directory.Trim('"'), name);
                }
                catch (ArgumentException)
                {
                    continue;   // malformed PATH entry
                }

                if (File.Exists(candidate))
                    return new CodexCliInstallation(candidate, ClassifyKind(candidate));
            }
        }

        return null;
    }

    private static CodexCliInstallation Classify(string path) => new(path, ClassifyKind(path));

    private static CodexCliKind ClassifyKind(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".exe" or ".com" => CodexCliKind.NativeExecutable,
        ".ps1" => CodexCliKind.PowerShellScript,
        _ => CodexCliKind.CommandWrapper  // npm's extensionless shims, .cmd, .bat
    };

    private static IReadOnlyList<string> SplitPath(string? value) =>
        string.IsNullOrWhiteSpace(value) ? [] : value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
