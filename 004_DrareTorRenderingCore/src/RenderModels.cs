namespace DrareTor.Rendering.Core;

using DrareTor.ProjectModel;

public sealed record RenderScene(
    string SchemaVersion,
    string Id,
    string Name,
    double DesignWidth,
    double DesignHeight,
    double GridSize,
    IReadOnlyList<RenderNode> Nodes,
    string BackgroundColor = "#15212A",
    string? GradientStart = null,
    string? GradientEnd = null,
    double GradientAngle = 90.0,
    string BorderColor = "#3D4A5D",
    double BorderWidth = 0,
    double CornerRadius = 0,
    IReadOnlyList<HmiEventHandlerDefinition>? EventHandlers = null,
    ScreenKind Kind = ScreenKind.Standard,
    RenderPopupOptions? PopupOptions = null,
    IReadOnlyList<RenderScreenParameter>? Parameters = null,
    RenderFaceplateContext? FaceplateContext = null);

/// <summary>
/// Describes the faceplate context a scene was rendered for: the faceplate
/// definition, the host screen and the component instance placed on it.
/// Null when the scene was not rendered for such a context.
/// </summary>
public sealed record RenderFaceplateContext(
    string FaceplateDefinitionId,
    string ScreenId,
    string ComponentInstanceId,
    string ComponentDefinitionId,
    string InstanceLabel = "");
