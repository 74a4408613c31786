using Microsoft.AspNetCore.Http;

namespace DrareTor.Runtime.Agent;

/// <summary>
/// Well-known names for the security boundary.
/// </summary>
public static class AgentSecurityNames
{
    public const string PrincipalItem = "DrareTor.Agent.Principal";

    /// <summary>
    /// Path of the management WebSocket.
    /// </summary>
    public const string LivePath = "/api/management/live";

    public static AgentPrincipal? GetAgentPrincipal(this HttpContext context)
        => context.Items.TryGetValue(PrincipalItem, out var value) ? value as AgentPrincipal : null;

    /// <summary>
    /// The verified principal; throws when the request carried none.
    /// </summary>
    public static AgentPrincipal RequireAgentPrincipal(this HttpContext context)
        => context.GetAgentPrincipal() ?? throw new AgentAuthorizationException(
            null, AgentCapability.None, "The request carried no verified credential.");
}

/// <summary>Thrown when a credential lacks the capability an application service needs.</summary>
public sealed class AgentAuthorizationException : Exception
{
    public AgentAuthorizationException(AgentPrincipal? principal, AgentCapability required, string reason)
        : base(reason)
    {
        Principal = principal;
        Required = required;
    }

    public AgentPrincipal? Principal { get; }

    public AgentCapability Required { get; }
}
