using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>One runtime node as the Control Center last read it from its Agent.</summary>
public sealed record ManagedNodeSnapshot(
    RuntimeTargetDefinition Target,
    string NodeId,
    string DisplayName,
    string Address,
    ManagedNodeHealth Health,
    ManagedNodeCapabilities Capabilities,
    string AgentState,
    string RuntimeState,
    string PlatformText,
    string? AgentVersion,
    string? EngineReleaseId,
    NodeSyncState SyncState,
    string SyncText,
    bool AgentOnline,
    RuntimeManagementStatus? Status,
    RuntimeProcessDiagnostics? Runtime,
    string? RuntimeError,
    string? StorageLevel,
    RuntimeStoragePolicy? Policy,
    IReadOnlyList<string> Warnings);
