namespace DrareTor.Studio.Services;

/// <summary>How a managed node is doing; the first value is the one that needs no attention.</summary>
public enum ManagedNodeHealth
{
    Healthy,
    Degraded,
    Offline
}
