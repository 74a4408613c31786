/*
 * Declares the runtime driver contracts: a named, asynchronously started and disposable protocol
 * driver, a separate capability for reporting scheduler diagnostics, and a per-protocol probe that
 * turns one tag descriptor into a probe result.
 */
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Core;

public interface IRuntimeProtocolDriver : IAsyncDisposable
{
    string Name { get; }

    Task StartAsync(CancellationToken cancellationToken = default);
}

public interface IRuntimeProtocolSchedulerDiagnostics
{
    ProtocolSchedulerDiagnostics GetSchedulerDiagnostics();
}

public interface IRuntimeProbeDriver
{
    TagProtocol Protocol { get; }

    Task<RuntimeTagProbeResult> ProbeAsync(RuntimeTagDescriptor definition, CancellationToken cancellationToken = default);
}
