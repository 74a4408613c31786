using System.IO;
using System.Text;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// The request a management client leaves for a connector so that the connector shuts
/// itself down.
/// </summary>
/// <remarks>
/// The file lives in the agent root's connectors folder and is named for the connector's
/// process, so a connector can only ever find its own request.
/// </remarks>
public static class ConnectorControl
{
    /// <summary>The command word a request file begins with.</summary>
    public const string ShutdownCommand = "shutdown";

    /// <summary>Where the connector of that process looks for its request.</summary>
    public static string RequestPath(string agentRoot, int processId) =>
        Path.Combine(agentRoot, "connectors", $"shutdown.{processId}.request");

    /// <summary>Drops the request for a connector of this agent runtime.</summary>
    public static void RequestShutdown(string agentRoot, int processId)
    {
        var path = RequestPath(agentRoot, processId);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"{ShutdownCommand} {Environment.UserName}", new UTF8Encoding(false));
    }

    /// <summary>Removes an unconsumed request, for example one left by an ended reload.</summary>
    public static void ClearRequest(string agentRoot, int processId)
    {
        try
        {
            var path = RequestPath(agentRoot, processId);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A request that cannot be removed is left in place.
        }
    }
}
