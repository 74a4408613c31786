namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// One kind of display control the agent can place on a page, with its
/// category, description and default size.
/// </summary>
public sealed record AgentNodeKind(
    string Kind,
    string DisplayName,
    string Category,
    string Description,
    bool Creatable,
    double DefaultWidth,
    double DefaultHeight);

/// <summary>
/// One settable property of a display control.
/// </summary>
public sealed record AgentNodeProperty(
    string Key,
    string Name,
    string ValueType,
    string DefaultValue,
    bool TagBindable,
    bool RequiresWritableTag,
    string BindingTarget,
    IReadOnlyList<string> Options);
