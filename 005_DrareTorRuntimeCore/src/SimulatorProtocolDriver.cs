using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Core;

/// <summary>
/// The in-process source of simulator (local) tags: each starts at its test value. Writes to these tags are
/// committed by <see cref="RuntimeCommandService"/> straight into the <see cref="TagEngine"/>.
/// </summary>
public sealed class SimulatorProtocolDriver : IRuntimeProtocolDriver
{
    private readonly TagEngine _tags;

    public SimulatorProtocolDriver(TagEngine tags)
    {
        _tags = tags ?? throw new ArgumentNullException(nameof(tags));
    }

    public string Name => "Simulator";

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        foreach (RuntimeTagDescriptor tag in _tags.Definitions.Values.Where(tag => tag.Protocol == TagProtocol.Simulator && tag.Enabled))
        {
            if (string.IsNullOrEmpty(tag.TestValue))
                _tags.Publish(tag.Id, null, TagQuality.Uncertain, "No initial value");
            else if (ValueConversionSemantics.TryConvert(tag.TestValue, tag.DataType, out object? value, out ValueConversionFailure? failure))
                _tags.Publish(tag.Id, value, TagQuality.Good);
            else
                _tags.Publish(tag.Id, null, TagQuality.Bad, $"Test value '{tag.TestValue}': {failure!.Message}");
        }

        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
