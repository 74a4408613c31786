/*
 * Carries a credential-store state with an optional credential name, secret and error.
 */
namespace DrareTor.Runtime.Agent;

public sealed record AgentCredentialBootstrap(
    AgentCredentialStoreState State,
    string? CredentialName,
    string? Secret,
    string? Error);
