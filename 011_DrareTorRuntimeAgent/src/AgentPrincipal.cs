namespace DrareTor.Runtime.Agent;

/// <summary>
/// The authenticated identity behind one protected request.
/// <list type="bullet">
///   <item><see cref="CredentialId"/> is the identifier of the credential that
///   authenticated the request.</item>
///   <item><see cref="Name"/> is the operator-facing label of that credential.</item>
/// </list>
/// </summary>
public sealed class AgentPrincipal
{
    public AgentPrincipal(string credentialId, string name, AgentCapability capabilities)
    {
        CredentialId = credentialId;
        Name = name;
        Capabilities = capabilities;
    }

    /// <summary>Credential id of the authenticated caller.</summary>
    public string CredentialId { get; }

    /// <summary>Operator-facing label of the credential.</summary>
    public string Name { get; }

    public AgentCapability Capabilities { get; }

    public bool Has(AgentCapability capability) => capability == AgentCapability.None
        ? true
        : (Capabilities & capability) == capability;
}
