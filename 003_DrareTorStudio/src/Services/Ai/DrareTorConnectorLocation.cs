using System;
using System.IO;
using DrareTor.Agent.Contracts;
using DrareTor.Studio.Services.Codex;

namespace DrareTor.Studio.Services.Ai;

/// <summary>
/// Where this installation keeps the DrareTor connector: the executable an
/// external AI client starts as its MCP server.
/// </summary>
public static class DrareTorConnectorLocation
{
  /// <summary>
  /// The connector resolved from this build's Studio folder.
  /// </summary>
  public static string? Path()
  {
    return CodexConnectorPath.Resolve(AppContext.BaseDirectory);
  }

  /// <summary>
  /// The connector together with its project argument, as one command line.
  /// Used where a client is handed text rather than an executable and its
  /// arguments separately.
  /// </summary>
  public static string? CommandLine(string? workspaceRoot)
  {
    var connector = Path();
    if (string.IsNullOrWhiteSpace(connector))
    {
      return null;
    }

    var folder = string.IsNullOrWhiteSpace(workspaceRoot)
        ? null
        : AgentWorkspacePath.Canonicalize(workspaceRoot) ?? workspaceRoot;

    return folder is null ? "\"" + connector + "\"" : $"\"{connector}\" --workspace \"{folder}\"";
  }
}
