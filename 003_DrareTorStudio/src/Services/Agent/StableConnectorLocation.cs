using System.IO;
using System.Security.Cryptography;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Where the connector lives while it is running.
/// </summary>
/// <remarks>
/// Studio itself never runs from here — it can be downloaded into a Downloads
/// folder, run from a USB stick, or taken offline, and a connector that was
/// still executing out of Studio's own folder then could not be refreshed by a
/// newer Studio at all. The stable copy fixes that.
/// </remarks>
public sealed class StableConnectorLocation
{
    /// <summary>The folder name under the agent root.</summary>
    public const string FolderName = "connector";

    public StableConnectorLocation(string agentRoot)
    {
        if (string.IsNullOrWhiteSpace(agentRoot))
        {
            throw new ArgumentException("An agent root is required.", nameof(agentRoot));
        }

        Root = Path.Combine(agentRoot, FolderName);
    }

    /// <summary>The stable folder itself.</summary>
    public string Root { get; }

    /// <summary>The canonical executable's path there.</summary>
    public string ExecutablePath => Path.Combine(Root, "DrareTor.Agent.Connector.exe");

    /// <summary>Whether a connector is already installed there.</summary>
    public bool Exists => File.Exists(ExecutablePath);

    /// <summary>
    /// Make the stable copy match this Studio's build.
    /// </summary>
    /// <remarks>
    /// Copies when there is nothing installed, or when what is installed is a
    /// different contract. The contract is the property connectors will
    /// interoperate on, file bytes are not.
    /// </remarks>
    public StableConnectorRefresh EnsureCurrent(string sourceDirectory, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory))
        {
            error = "This Studio does not carry a connector to install.";
            return StableConnectorRefresh.Failed;
        }

        var sourceContract = Path.Combine(sourceDirectory, "DrareTor.Agent.Contracts.dll");
        if (!File.Exists(sourceContract))
        {
            error = "The connector beside this Studio has no contract assembly.";
            return StableConnectorRefresh.Failed;
        }

        try
        {
            var existed = Exists;
            var installedContract = Path.Combine(Root, "DrareTor.Agent.Contracts.dll");
            if (existed && File.Exists(installedContract)
                && string.Equals(Hash(sourceContract), Hash(installedContract), StringComparison.OrdinalIgnoreCase))
            {
                return StableConnectorRefresh.UpToDate;
            }

            Directory.CreateDirectory(Root);
            foreach (var file in Directory.GetFiles(sourceDirectory))
            {
                File.Copy(file, Path.Combine(Root, Path.GetFileName(file)), overwrite: true);
            }

            foreach (var directory in Directory.GetDirectories(sourceDirectory))
            {
                CopyDirectory(directory, Path.Combine(Root, Path.GetFileName(directory)));
            }

            return existed ? StableConnectorRefresh.Updated : StableConnectorRefresh.Created;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = exception.Message;
            return StableConnectorRefresh.Failed;
        }
    }

    /// <summary>The installed contract's hash, so a caller can tell it moved.</summary>
    public string? InstalledFingerprint()
    {
        try
        {
            var path = Path.Combine(Root, "DrareTor.Agent.Contracts.dll");
            return File.Exists(path) ? Hash(path) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the contract on disk is the one this Studio was built with.
    /// </summary>
    /// <remarks>
    /// Compared by content hash, not by version: that is what interoperation
    /// actually hangs off, and it takes no guess at how the assembly got there.
    /// </remarks>
    public bool MatchesCurrentBuild() =>
        ContractMatches(Path.Combine(Root, "DrareTor.Agent.Contracts.dll"));

    /// <summary>The connector executable's hash, for recording what started.</summary>
    public string ExecutableHash() => ConnectorRuntimeRecord.HashOf(ExecutablePath);

    private static bool ContractMatches(string contractPath)
    {
        try
        {
            return File.Exists(contractPath) &&
                string.Equals(Hash(contractPath), Hash(ThisContractPath()), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string ThisContractPath() => typeof(AgentContractIdentity).Assembly.Location;

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }
}
