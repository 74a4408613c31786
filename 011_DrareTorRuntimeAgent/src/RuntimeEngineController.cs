using System.Collections.Concurrent;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Agent;

public interface IRuntimeEngineController
{
    RuntimeEngineSnapshot Snapshot { get; }
    IReadOnlyList<string> RecentLogs { get; }

    Task<RuntimeEngineSnapshot> StartAsync(RuntimeReleaseDescriptor release, CancellationToken cancellationToken = default);
    Task<RuntimeEngineSnapshot> StopAsync(CancellationToken cancellationToken = default);
    Task<RuntimeEngineSnapshot> RestartAsync(RuntimeReleaseDescriptor release, CancellationToken cancellationToken = default);
    Task<(bool Ready, string Error)> WaitUntilHealthyAsync(RuntimeReleaseDescriptor release, TimeSpan timeout, CancellationToken cancellationToken = default);
}

public interface IRuntimeStorageCapacityProvider
{
    long GetAvailableFreeSpace(string path);
}
