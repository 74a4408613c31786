using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Core;

/// <summary>A protocol driver that writes a tag's engineering value to its device and reads it back.</summary>
public interface IRuntimeCommandDriver
{
    TagProtocol Protocol { get; }

    Task<TagWriteResult> WriteAsync(RuntimeTagDescriptor definition, object? value, CancellationToken cancellationToken = default);
}
