namespace DrareTor.Studio.Services.Codex;

/// <summary>
/// Where the DrareTor connector that ships with this Studio sits.
/// </summary>
public static class CodexConnectorPath
{
    /// <summary>The connector's executable file name.</summary>
    public const string ExecutableName = "DrareTor.Agent.Connector.exe";

    /// <summary>The folder beside Studio that holds the connector and its assemblies.</summary>
    public const string FolderName = "connector";

    /// <summary>
    /// The connector executable of the Studio installed in <paramref name="baseDirectory"/>, in its own
    /// <c>connector</c> folder (the stable copy takes that whole folder). Null when there is none.
    /// </summary>
    public static string? Resolve(string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return null;
        }

        var candidate = Path.Combine(baseDirectory, FolderName, ExecutableName);
        return File.Exists(candidate) ? Path.GetFullPath(candidate) : null;
    }
}
