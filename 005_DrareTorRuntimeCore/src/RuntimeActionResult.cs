using DrareTor.ProjectModel;

namespace DrareTor.Runtime.Core;

/// <summary>
/// The outcome of a screen event: how many actions ran on the server, the actions the viewer performs itself
/// (navigation, popups, messages, focus), and on failure a stable code with the reason.
/// </summary>
public sealed record RuntimeActionResult(
    bool Success,
    string OperationId,
    int ActionsRun,
    IReadOnlyList<HmiActionDefinition> ClientActions,
    string? Code = null,
    string? Error = null);
