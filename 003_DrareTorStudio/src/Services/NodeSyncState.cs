namespace DrareTor.Studio.Services;

/// <summary>A node's state against its target, decided by <see cref="NodeSyncEvaluator"/>.</summary>
public enum NodeSyncState
{
    Unknown,
    InSync,
    NotInstalled,
    EngineOutOfDate,
    ProjectOutOfDate,
    Failed
}
