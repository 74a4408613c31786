/*
 * Sends a one-shot probe to the first registered probe driver whose Protocol matches the
 * descriptor. When no driver matches, it returns a Rejected result instead of throwing. The driver
 * list is copied once at construction, so when several drivers share a protocol, registration
 * order decides which one is used.
 */
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Core;

/// <summary>One-shot device reads for diagnostics: hands a descriptor to the probe driver of its protocol.</summary>
public sealed class RuntimeTagProbeService(IEnumerable<IRuntimeProbeDriver> drivers)
{
    private readonly IReadOnlyList<IRuntimeProbeDriver> _drivers = drivers.ToArray();

    public Task<RuntimeTagProbeResult> ProbeAsync(RuntimeTagDescriptor definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var driver = _drivers.FirstOrDefault(item => item.Protocol == definition.Protocol);
        return driver is null
            ? Task.FromResult(RuntimeTagProbeResult.Rejected($"No probe driver is registered for protocol {definition.Protocol}.", definition.Id))
            : driver.ProbeAsync(definition, cancellationToken);
    }
}
