/*
 * Bundles an agent bridge's port, secret, tool service and session registry with delegate lookups,
 * so state is read whenever called.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Only the project lookup is required; the other lookups default to null.
/// </summary>
public sealed record AgentBridgeOptions(
    int Port,
    string Secret,
    IProjectAgentToolService Tools,
    AgentSessionRegistry Sessions,
    Func<string?> currentProjectId,
    Func<string?>? currentContextToken = null,
    Func<string?>? currentWorkspaceRoot = null,
    Func<bool>? accessRevoked = null,
    Func<string?>? instanceId = null);
