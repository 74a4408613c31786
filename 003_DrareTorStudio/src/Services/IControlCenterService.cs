using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>Reads the runtime nodes for the Control Center (implemented by <see cref="ControlCenterService"/>).</summary>
public interface IControlCenterService
{
    Task<IReadOnlyList<ManagedNodeSnapshot>> GetNodesAsync(IReadOnlyList<RuntimeTargetDefinition> targets, CancellationToken cancellationToken = default);

    Task<string> ResolveHmiUrlAsync(RuntimeTargetDefinition target);
}
