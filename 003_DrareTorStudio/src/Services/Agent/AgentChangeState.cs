namespace DrareTor.Studio.Services.Agent;

/// <summary>Where a change set is in its lifecycle. A new change set is a <see cref="Draft"/>.</summary>
public enum AgentChangeState
{
    Draft,
    Submitted,
    Applied,
    ApplyFailed,
    Rejected,
    Reverted,
    Stale,
    Expired,
    Withdrawn,
    Canceled
}
