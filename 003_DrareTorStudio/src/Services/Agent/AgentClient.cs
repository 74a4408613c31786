/*
 * Immutable record shapes that describe a component interface request. ComponentInterfaceRequest
 * holds optional lists of parameter, port, orientation-rule, command, command-event and faceplate
 * context entries, and the other records here define the entries for several of those lists. Every
 * property is nullable and init-only, so each instance is filled once through an object
 * initializer and any member left unset stays null.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Record equality compares property values, so two entries with the same values are equal under
/// Equals.
/// </summary>
public sealed record ComponentOrientationRuleRequest
{
    public string? Parameter { get; init; }
    public string? Value { get; init; }
    public double? Rotation { get; init; }
    public double? CenterX { get; init; }
    public double? CenterY { get; init; }
    /// <summary>
    /// A nullable bool has three states, null when unset, true or false, and the other Remove
    /// properties work the same way.
    /// </summary>
    public bool? Remove { get; init; }
}

public sealed record ComponentCommandRequest
{
    public string? Name { get; init; }
    public string? DisplayName { get; init; }
    public string? Description { get; init; }
    public string? Kind { get; init; }
    public bool? Required { get; init; }
    public string? Confirmation { get; init; }
    public string? AuthorizationRole { get; init; }
    public bool? Remove { get; init; }
}

public sealed record ComponentCommandEventRequest
{
    public string? NodeId { get; init; }
    public string? Event { get; init; }
    public string? Command { get; init; }
    public bool? Remove { get; init; }
}

public sealed record ComponentInterfaceRequest
{
    public IReadOnlyList<ComponentParameterRequest>? Parameters { get; init; }
    /// <summary>
    /// Parameters and BindingSlots share one entry type, so an entry's shape alone does not show
    /// which list it came from.
    /// </summary>
    public IReadOnlyList<ComponentParameterRequest>? BindingSlots { get; init; }
    public IReadOnlyList<ComponentPortRequest>? Ports { get; init; }
    public IReadOnlyList<ComponentOrientationRuleRequest>? OrientationRules { get; init; }
    public IReadOnlyList<ComponentCommandRequest>? Commands { get; init; }
    public IReadOnlyList<ComponentCommandEventRequest>? CommandEvents { get; init; }
    public IReadOnlyList<FaceplateContextBindingRequest>? ContextBindings { get; init; }
    public IReadOnlyList<FaceplateContextCommandRequest>? ContextCommands { get; init; }
}

/// <summary>
/// Unlike the command-event record, neither context record has a Remove property.
/// </summary>
public sealed record FaceplateContextBindingRequest
{
    public string? NodeId { get; init; }
    public string? Property { get; init; }
    public string? Member { get; init; }
}

public sealed record FaceplateContextCommandRequest
{
    public string? NodeId { get; init; }
    public string? Event { get; init; }
    public string? Command { get; init; }
}
