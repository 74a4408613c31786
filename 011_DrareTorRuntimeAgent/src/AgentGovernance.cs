/*
 * Defines the shared vocabulary for agent governance: fixed action names for audit entries, a
 * bit-flag set of capabilities that can be granted, and the three states of the credential store.
 * The capability flags combine with bitwise OR, so one value can carry any mix of grants.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Agent;

public static class AgentAuditActions
{
    public const string CredentialProvisioned = "AgentCredentialProvisioned";
    public const string CredentialReset = "AgentCredentialReset";
    public const string CredentialStoreUnreadable = "AgentCredentialStoreUnreadable";
    public const string CredentialStoreEmpty = "AgentCredentialStoreEmpty";
    public const string CredentialIssued = "AgentCredentialIssued";
    public const string CredentialRevoked = "AgentCredentialRevoked";
    public const string AuthenticationFailed = "AgentAuthenticationFailed";
    public const string AuthorizationDenied = "AgentAuthorizationDenied";
    public const string DeployStaged = "AgentDeployStaged";
    public const string DeployRejected = "AgentDeployRejected";
    public const string Activated = "AgentActivated";
    public const string ActivationRejected = "AgentActivationRejected";
    public const string EngineStarted = "AgentEngineStarted";
    public const string EngineStopped = "AgentEngineStopped";
    public const string EngineRestarted = "AgentEngineRestarted";
    public const string EngineOperationRejected = "AgentEngineOperationRejected";
    public const string RolledBack = "AgentRolledBack";
    public const string RollbackRejected = "AgentRollbackRejected";
    public const string ConsoleLinkIssued = "AgentConsoleLinkIssued";
    public const string ConsoleLinkRejected = "AgentConsoleLinkRejected";
    public const string CertificateMigration = "AgentCertificateMigration";
}

/// <summary>
/// Each capability has its own bit, so grants combine with | and are tested with HasFlag or &amp;.
/// All sets the eight defined bits, which is 255 (bits 0 to 7). None is 0, which grants nothing.
/// </summary>
[Flags]
public enum AgentCapability
{
    None = 0,
    Status = 1 << 0,
    Deploy = 1 << 1,
    UpdateRuntime = 1 << 2,
    ControlRuntime = 1 << 3,
    Rollback = 1 << 4,
    Diagnostics = 1 << 5,
    IssueConsoleLink = 1 << 6,
    Administer = 1 << 7,
    All = Status | Deploy | UpdateRuntime | ControlRuntime | Rollback | Diagnostics | IssueConsoleLink | Administer
}

public enum AgentCredentialStoreState
{
    Loaded,
    Provisioned,
    Corrupt
}
