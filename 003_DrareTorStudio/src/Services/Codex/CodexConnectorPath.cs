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
    /// The connector executable of the Studio installed in <paramref name="baseDirectory"/>:
    /// its own <c>connector</c> folder first, then Studio's folder itself. Null when neither holds one.
    /// </summary>
    public static string? Resolve(string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return null;
        }

        foreach (var candidate in new[]
                 {
                     Path.Combine(baseDirectory, FolderName, ExecutableName),
                     Path.Combine(baseDirectory, ExecutableName),
                 })
        {
            if (File.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }
}
