using DrareTor.ProjectModel;

namespace DrareTor.Rendering.Core;

/// <summary>
/// Declares one parameter a screen accepts or returns, carried across the rendering boundary.
/// </summary>
public sealed record RenderScreenParameter(
    string Id,
    string Name,
    HmiVariableType DataType,
    ScreenParameterDirection Direction,
    string DefaultValue,
    bool IsRequired = false,
    string Description = "");
