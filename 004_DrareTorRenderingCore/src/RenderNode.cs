using System.Collections.Generic;
using DrareTor.ProjectModel;

namespace DrareTor.Rendering.Core;

/// <summary>
/// Represents one immutable drawable entity in the HMI scene graph.
/// </summary>
public sealed record RenderNode(
    string Id,
    string Kind,
    double X,
    double Y,
    double Width,
    double Height,
    int ZIndex,
    string Text,
    string? Binding,
    string? Unit,
    double? Minimum,
    double? Maximum,
    string DisplayValue,
    string Quality,
    string? OwnerId = null,
    bool Locked = false,
    string? Fill = null,
    string? Stroke = null,
    ButtonActionType? ActionType = null,
    string? ActionTarget = null,
    string? AssetSource = null,
    IReadOnlyDictionary<string, object?>? Properties = null,
    IReadOnlyList<PropertyBindingDefinition>? PropertyBindings = null,
    IReadOnlyList<HmiEventHandlerDefinition>? EventHandlers = null,
    IReadOnlyList<RenderComponentCommand>? ComponentCommands = null);
