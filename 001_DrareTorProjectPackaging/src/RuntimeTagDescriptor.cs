using DrareTor.ProjectModel;

namespace DrareTor.ProjectPackaging;

/// <summary>
/// One tag as the runtime polls it: the project's tag definition flattened, with its address
/// made absolute against the device and connection it reads through.
/// </summary>
public sealed record RuntimeTagDescriptor(
    string Id,
    TagDataType DataType,
    string Unit,
    string? Address,
    string? TestValue,
    bool Writable,
    double? LowAlarm,
    double? HighAlarm,
    TagProtocol Protocol,
    int PollIntervalMs,
    bool Enabled,
    double Scale,
    double Offset,
    string? DeviceId,
    string Name,
    string Description,
    string? ConnectionId);
