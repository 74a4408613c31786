/// <summary>
/// Input for creating a credential: name, capability text and an optional lifetime.
/// </summary>
public sealed record AgentCredentialRequest(
    string Name,
    string Capabilities,
    int? LifetimeDays);
