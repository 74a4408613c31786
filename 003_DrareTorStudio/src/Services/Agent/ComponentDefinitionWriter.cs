using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DrareTor.MetaML;
using DrareTor.ProjectModel;
using System.Xml.Linq;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Component-definition edits, expressed in the same terms the rest of the Studio reads:
/// <see cref="ComponentDefinition.Parameters"/> with
/// <see cref="ComponentParameterDefinition.Targets"/> (see <see
/// cref="ComponentParameterSemantics"/>), ports, commands and the nodes a component is built of.
/// </summary>
public static class ComponentDefinitionWriter
{
    /// <summary>
    /// Copies a definition under a new id and name, through its own MetaML, so the copy shares
    /// nothing with the original: changing either afterwards leaves the other untouched.
    /// </summary>
    public static ComponentDefinition Copy(ComponentDefinition source, string id, string name)
    {
        ArgumentNullException.ThrowIfNull(source);

        ComponentMetaMlSerializer serializer = new();
        XDocument document = XDocument.Parse(serializer.Serialize(source));
        document.Root!.SetAttributeValue("id", id);
        document.Root.SetAttributeValue("name", name);

        MetaMlParseResult<ComponentDefinition> reparsed = serializer.Parse(document.ToString());
        if (!reparsed.IsSuccess || reparsed.Value is null)
        {
            string reason = reparsed.Diagnostics.FirstOrDefault(item =>
                item.Severity == DiagnosticSeverity.Error)?.Message
                ?? "the definition could not be copied";
            throw new InvalidOperationException($"Cannot copy component '{source.Id}': {reason}");
        }

        return reparsed.Value;
    }

    /// <summary>
    /// Public properties of a component definition an agent can read or set. For anything else
    /// the caller is told which properties exist (see <see cref="TrySetProperty"/>).
    /// </summary>
    public static IReadOnlyList<string> EditableProperties { get; } = new[]
    {
        "Name", "Description", "Category", "Keywords", "ViewBoxWidth", "ViewBoxHeight", "ResizeMode",
        "FaceplateId",
    };

    /// <summary>Current value of a definition property, as the engineer reads it.</summary>
    public static string Read(ComponentDefinition definition, string property) => property.ToLowerInvariant() switch
    {
        "name" => definition.Name,
        "description" => definition.Description,
        "category" => definition.Category,
        "keywords" => definition.Keywords,
        "viewboxwidth" => Format(definition.ViewBoxWidth),
        "viewboxheight" => Format(definition.ViewBoxHeight),
        "resizemode" => definition.ResizeMode.ToString(),
        "faceplateid" => definition.FaceplateId ?? string.Empty,
        _ => string.Empty,
    };

    /// <summary>
    /// Edits one definition property in place. Returns <c>false</c> with an actionable message
    /// for anything that cannot be accepted: an unknown property, a non-numeric or non-positive
    /// dimension, an unknown resize mode, a blank name, or a faceplate association that names a
    /// faceplate that does not exist. The id is deliberately not editable — instances, change
    /// sets and packages refer to it.
    /// </summary>
    public static bool TrySetProperty(
        MetaProject? project,
        ComponentDefinition definition,
        string property,
        string value,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(definition);
        error = string.Empty;

        switch ((property ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "name":
                if (string.IsNullOrWhiteSpace(value))
                {
                    error = "A component needs a name. The name is what an engineer reads; the id never changes.";
                    return false;
                }
                definition.Name = value.Trim();
                return true;

            case "description":
                definition.Description = value?.Trim() ?? string.Empty;
                return true;

            case "category":
                definition.Category = value?.Trim() ?? string.Empty;
                return true;

            case "keywords":
                definition.Keywords = value?.Trim() ?? string.Empty;
                return true;

            case "viewboxwidth":
            case "viewboxheight":
                if (!double.TryParse(
                        value?.Trim(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double dimension) || !double.IsFinite(dimension) || dimension <= 0
                    || dimension > 32768)
                {
                    error = $"'{value}' is not a design size. A component's design surface is a positive "
                        + "number of screen units, at most 32768.";
                    return false;
                }

                if (property.Trim().Equals("viewboxwidth", StringComparison.OrdinalIgnoreCase))
                {
                    definition.ViewBoxWidth = dimension;
                }
                else
                {
                    definition.ViewBoxHeight = dimension;
                }

                return true;

            case "resizemode":
                if (!Enum.TryParse(value?.Trim(), ignoreCase: true, out ComponentResizeMode resizeMode))
                {
                    error = $"'{value}' is not a resize mode. Use one of: "
                        + $"{string.Join(", ", Enum.GetNames<ComponentResizeMode>())}.";
                    return false;
                }
                definition.ResizeMode = resizeMode;
                return true;

            case "id":
                error = "A component's id cannot be changed: instances, change sets and packages refer to it. "
                    + "Rename the component instead (property 'Name'), or duplicate it under a new id.";
                return false;

            case "faceplateid":
                // A faceplate presents a component and is presented by none of them: the faceplate
                // belongs to the component, and that is where the association is written.
                if (definition is FaceplateDefinition)
                {
                    error = "A faceplate does not present another faceplate: it presents the component instance "
                        + "it was opened for. Set this property on the component instead.";
                    return false;
                }

                string faceplateId = value?.Trim() ?? string.Empty;
                if (faceplateId.Length == 0)
                {
                    definition.FaceplateId = null;
                    return true;
                }

                if (project is null)
                {
                    error = "A faceplate association has to be checked against the project it belongs to.";
                    return false;
                }

                if (project.FindFaceplate(faceplateId) is null)
                {
                    error = $"Faceplate '{faceplateId}' does not exist in this project. Create it with "
                        + "CreateFaceplate, or clear the association with an empty value.";
                    return false;
                }

                definition.FaceplateId = faceplateId;
                return true;

            default:
                error = $"A component definition has no property '{property}'. "
                    + $"Editable properties: {string.Join(", ", EditableProperties)}.";
                return false;
        }
    }

    /// <summary>
    /// Appends one of the built-in primitives to a component definition, at a position the
    /// caller chose. The result belongs to the component, not to any screen: it is part of the
    /// component's own Nodes, and every screen instance of the component shows it.
    /// </summary>
    public static bool TryAddNode(
        MetaProject project,
        ComponentDefinition definition,
        string kind,
        string? definitionId,
        double? x,
        double? y,
        out string nodeId,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(definition);
        nodeId = null!;
        error = string.Empty;

        if (!SceneNodeFactory.TryCreate(kind, definition.Nodes.Select(node => node.Id), out SceneNode node, out error))
        {
            return false;
        }

        node.X = x ?? 0;
        node.Y = y ?? 0;
        // Default size for the kind; a nested component replaces it below with its own size.
        SceneNodeFactory.ApplyDefaultGeometry(node);

        if (node is ComponentInstanceNode nestedInstance)
        {
            if (string.IsNullOrWhiteSpace(definitionId))
            {
                error = "A nested component needs a definitionId: which reusable component this "
                    + "component is built out of.";
                return false;
            }

            ComponentDefinition? nested = IndustrialComponentLibrary.Find(project, definitionId);
            if (nested is null)
            {
                error = $"Component '{definitionId}' does not exist in this project.";
                return false;
            }

            if (string.Equals(nested.Id, definition.Id, StringComparison.Ordinal))
            {
                error = $"Component '{definition.Id}' cannot contain itself. Move the shared parts into a third "
                    + "component and nest that one instead.";
                return false;
            }

            nestedInstance.DefinitionId = nested.Id;
            nestedInstance.DefinitionVersion = nested.Revision;
            IndustrialComponentDescriptor? descriptor = IndustrialComponentLibrary.Describe(nested.Id);
            node.Width = descriptor?.RecommendedWidth ?? nested.ViewBoxWidth;
            node.Height = descriptor?.RecommendedHeight ?? nested.ViewBoxHeight;
        }

        definition.Nodes.Add(node);

        // Nesting is allowed; nesting a composition back into itself is not.
        if (node is ComponentInstanceNode)
        {
            IReadOnlyList<string>? loop = ComponentGraph.FindCycle(
                definition.Id,
                id => string.Equals(id, definition.Id, StringComparison.Ordinal)
                    ? definition
                    : IndustrialComponentLibrary.Find(project, id));
            if (loop is not null && loop.Count > 1)
            {
                definition.Nodes.Remove(node);
                error = $"Component '{definition.Id}' cannot contain '{definitionId}': that would make "
                    + $"{string.Join(" → ", loop)}. Move the shared parts into a third component and nest that one.";
                return false;
            }
        }

        nodeId = node.Id;
        return true;
    }

    /// <summary>
    /// Edits one object of a component by its XAML-style property name, using the same vocabulary
    /// as instances and screens. Returns <c>false</c> with an actionable message for an unknown
    /// node, a property the object does not have, or a value the property does not accept.
    /// </summary>
    public static bool TrySetNodeProperty(
        MetaProject project,
        ComponentDefinition definition,
        string nodeId,
        string property,
        string? value,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(definition);
        error = string.Empty;

        SceneNode? node = definition.Nodes.FirstOrDefault(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal));
        if (node is null)
        {
            error = $"Node '{nodeId}' does not exist in component '{definition.Id}'.";
            return false;
        }

        // A nested instance is configured through the parameters its component publishes: such a
        // property is written into the instance's Overrides rather than onto the node itself.
        if (node is ComponentInstanceNode child)
        {
            if (string.Equals(property, "DefinitionId", StringComparison.OrdinalIgnoreCase))
            {
                error = "A nested instance's component cannot be swapped by property: place the other component instead. "
                    + "Its parameters, bindings and geometry are editable.";
                return false;
            }

            ComponentDefinition? nested = IndustrialComponentLibrary.Find(project, child.DefinitionId);
            if (nested is not null
                && ComponentParameterSemantics.Find(nested, property) is { } parameter)
            {
                child.Overrides[parameter.Name] = value;
                return true;
            }
        }

        return NodePropertyWriter.TryWrite(node, property, value, out error);
    }

    /// <summary>
    /// Deletes nodes from a component's composition by id. Nothing is removed when a node does
    /// not exist, or when a public parameter still drives one of the nodes; the parameters are
    /// named back.
    /// </summary>
    public static bool TryDeleteNodes(ComponentDefinition definition, IReadOnlyList<string> nodeIds, out string error)
    {
        ArgumentNullException.ThrowIfNull(definition);
        error = string.Empty;

        HashSet<string> wanted = nodeIds.Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        if (wanted.Count == 0)
        {
            error = "No node was named.";
            return false;
        }

        string[] unknown = wanted.Where(id => definition.Nodes.All(node => !string.Equals(node.Id, id, StringComparison.Ordinal))).ToArray();
        if (unknown.Length > 0)
        {
            error = $"Node(s) {string.Join(", ", unknown)} do not exist in component '{definition.Id}'.";
            return false;
        }

        string[] driven = definition.Parameters
            .Where(parameter => parameter.Targets.Any(target =>
                wanted.Contains(target[..Math.Max(0, target.LastIndexOf('.'))])))
            .Select(parameter => parameter.Name)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
        if (driven.Length > 0)
        {
            error = $"Node(s) {string.Join(", ", wanted)} are driven by public parameter(s) {string.Join(", ", driven)}. "
                + "Remove those parameters from the interface first, then delete the nodes.";
            return false;
        }

        foreach (SceneNode node in definition.Nodes.Where(node => wanted.Contains(node.Id)).ToArray())
        {
            definition.Nodes.Remove(node);
        }
        return true;
    }

    /// <summary>
    /// Arranges a component's nodes — position and size. Names the first node that does not
    /// exist before anything is changed, so an arrangement can never be half applied.
    /// </summary>
    public static bool TryArrangeNodes(
        ComponentDefinition definition,
        IReadOnlyList<NodeGeometryChange> changes,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(definition);
        error = string.Empty;

        if (changes.Count == 0)
        {
            error = "No geometry was given.";
            return false;
        }

        foreach (NodeGeometryChange change in changes)
        {
            if (definition.Nodes.FirstOrDefault(item => string.Equals(item.Id, change.NodeId, StringComparison.Ordinal)) is null)
            {
                error = $"Node '{change.NodeId}' does not exist in component '{definition.Id}'.";
                return false;
            }
        }

        foreach (NodeGeometryChange change in changes)
        {
            SceneNode node = definition.Nodes.First(item => string.Equals(item.Id, change.NodeId, StringComparison.Ordinal));
            node.X = change.X;
            node.Y = change.Y;
            node.Width = change.Width;
            node.Height = change.Height;
        }

        return true;
    }

    /// <summary>
    /// Decides whether a component's proposed interface can be published, without publishing
    /// it: <c>true</c>, or <c>false</c> with the reason for refusal.
    /// </summary>
    /// <remarks>
    /// The request is applied to a copy of the definition, which is then checked for nesting
    /// cycles and read back through MetaML; the definition itself is left untouched.
    /// </remarks>
    /// <returns>
    /// <c>valid</c>: whether <see cref="TryApplyInterface"/> would succeed on a component of this shape.
    /// <c>error</c>: the reason when <c>valid</c> is <c>false</c>; empty when it is <c>true</c>.
    /// </returns>
    public static (bool Valid, string Error) PreviewInterface(
        MetaProject project,
        ComponentDefinition definition,
        ComponentInterfaceRequest request)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(definition);

        // A removal that would leave a faceplate referring to nothing is refused up front.
        string dependency = FindFaceplateDependency(project, definition, request);
        if (dependency.Length > 0)
        {
            return (false, dependency);
        }

        ComponentDefinition candidate;
        try
        {
            candidate = Copy(definition, definition.Id, definition.Name);
        }
        catch (InvalidOperationException failure)
        {
            return (false, failure.Message);
        }

        if (!TryApply(project, candidate, request, out string error))
        {
            return (false, error);
        }

        // An interface edit that makes the component contain itself is refused here, not later.
        IReadOnlyList<string>? loop = ComponentGraph.FindCycle(
            candidate.Id,
            id => string.Equals(id, candidate.Id, StringComparison.Ordinal)
                ? candidate
                : IndustrialComponentLibrary.Find(project, id));
        if (loop is not null && loop.Count > 1)
        {
            return (false, $"This interface would make component '{candidate.Id}' contain itself: "
                + $"{string.Join(" → ", loop)}.");
        }

        try
        {
            ComponentMetaMlSerializer serializer = new();
            MetaMlParseResult<ComponentDefinition> proposed = serializer.Parse(serializer.Serialize(candidate));
            if (!proposed.IsSuccess)
            {
                return (false, proposed.Diagnostics.FirstOrDefault(item =>
                        item.Severity == DiagnosticSeverity.Error)?.Message
                    ?? "the proposed interface is not valid");
            }
        }
        catch (InvalidOperationException failure)
        {
            return (false, failure.Message);
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Publishes a component's interface: parameters, binding slots, ports, orientation rules,
    /// commands and command wiring. The whole request is checked first (see
    /// <see cref="PreviewInterface"/>) and then written together.
    /// </summary>
    public static bool TryApplyInterface(
        MetaProject project,
        ComponentDefinition definition,
        ComponentInterfaceRequest request,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(definition);
        error = string.Empty;

        (bool valid, string reason) = PreviewInterface(project, definition, request);
        if (!valid)
        {
            error = reason;
            return false;
        }

        if (!TryApply(project, definition, request, out error))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Names the faceplates that a proposed interface would leave referring to a member that no
    /// longer exists: faceplates associated with the component whose context references name a
    /// parameter, binding slot or command the request removes. Empty when there are none.
    /// </summary>
    private static string FindFaceplateDependency(
        MetaProject project,
        ComponentDefinition definition,
        ComponentInterfaceRequest request)
    {
        HashSet<string> removed = (request.Parameters ?? Array.Empty<ComponentParameterRequest>())
            .Where(item => item.Remove == true)
            .Select(item => item.Name)
            .Concat((request.BindingSlots ?? Array.Empty<ComponentParameterRequest>())
                .Where(item => item.Remove == true)
                .Select(item => item.Name))
            .Concat((request.Commands ?? Array.Empty<ComponentCommandRequest>())
                .Where(item => item.Remove == true)
                .Select(item => item.Name))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (removed.Count == 0)
        {
            return string.Empty;
        }

        var broken = project.Faceplates
            .Where(faceplate => string.Equals(definition.FaceplateId, faceplate.Id, StringComparison.Ordinal)
                || FaceplateContextSemantics.AssociatedComponents(project, faceplate.Id)
                    .Any(component => string.Equals(component.Id, definition.Id, StringComparison.Ordinal)))
            .Select(faceplate => new
            {
                Faceplate = faceplate,
                Used = FaceplateContextSemantics.References(faceplate)
                    .Where(reference => removed.Contains(reference.Member))
                    .Select(reference => $"{reference.NodeId}.{reference.Property} → {reference.Expression}")
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(item => item, StringComparer.Ordinal)
                    .ToArray(),
            })
            .Where(item => item.Used.Length > 0)
            .ToArray();
        if (broken.Length == 0)
        {
            return string.Empty;
        }

        return $"Removing {string.Join(", ", removed.OrderBy(name => name, StringComparer.Ordinal))} from component "
            + $"'{definition.Id}' would leave these faceplates referring to a member that no longer exists: "
            + string.Join("; ", broken.Select(item => $"'{item.Faceplate.Id}' ({string.Join(", ", item.Used)})"))
            + ". Remove the reference from the faceplate first, or keep the member.";
    }

    /// <summary>
    /// Publishes the part of an interface a faceplate can present: its own parameters and
    /// binding slots, and the context bindings and commands that refer to the component it opens
    /// for. The whole thing is checked first and written together — a request with any part that
    /// cannot be accepted changes nothing.
    /// </summary>
    /// <remarks>
    /// Ports and commands are refused here, where <see cref="TryApplyInterface"/> would accept
    /// them, because a faceplate has no ports and publishes no commands: it presents what the
    /// component publishes. The refusal names where each one belongs.
    /// </remarks>
    public static bool TryApplyFaceplateInterface(
        MetaProject project,
        FaceplateDefinition faceplate,
        ComponentInterfaceRequest request,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(faceplate);

        (bool valid, string reason) = PreviewFaceplateInterface(project, faceplate, request);
        if (!valid)
        {
            error = reason;
            return false;
        }

        return TryApplyFaceplate(project, faceplate, request, out error);
    }

    /// <summary>
    /// Decides whether a faceplate's interface can be published, without publishing it: the
    /// request is applied to a copy of the faceplate, which is then read back through MetaML.
    /// </summary>
    public static (bool Valid, string Error) PreviewFaceplateInterface(
        MetaProject project,
        FaceplateDefinition faceplate,
        ComponentInterfaceRequest request)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(faceplate);

        if (request.Ports is { Count: > 0 })
        {
            return (false, $"Faceplate '{faceplate.Id}' presents an instance; it publishes no ports "
                + "of its own. Publish the port on the component, where a pipe can be joined to it.");
        }

        if ((request.Commands is { Count: > 0 }) || (request.CommandEvents is { Count: > 0 }))
        {
            return (false, $"Faceplate '{faceplate.Id}' presents an instance; it publishes no commands "
                + "of its own. Publish the command on the component and raise it here with "
                + "contextCommands.");
        }

        FaceplateDefinition candidate;
        try
        {
            candidate = Copy(faceplate, faceplate.Id, faceplate.Name) as FaceplateDefinition
                ?? throw new InvalidOperationException(
                    $"Faceplate '{faceplate.Id}' could not be read back as a faceplate.");
        }
        catch (InvalidOperationException failure)
        {
            return (false, failure.Message);
        }

        if (!TryApplyFaceplate(project, candidate, request, out string error))
        {
            return (false, error);
        }

        try
        {
            ComponentMetaMlSerializer serializer = new();
            MetaMlParseResult<ComponentDefinition> proposed = serializer.Parse(serializer.Serialize(candidate));
            if (!proposed.IsSuccess)
            {
                return (false, proposed.Diagnostics.FirstOrDefault(item =>
                        item.Severity == DiagnosticSeverity.Error)?.Message
                    ?? "the proposed faceplate interface is not valid");
            }
        }
        catch (InvalidOperationException failure)
        {
            return (false, failure.Message);
        }

        return (true, string.Empty);
    }

    private static bool TryApplyFaceplate(MetaProject project, FaceplateDefinition faceplate,
        ComponentInterfaceRequest request, out string error)
    {
        error = string.Empty;
        foreach (ComponentParameterRequest parameter in request.Parameters ?? Array.Empty<ComponentParameterRequest>())
        {
            if (!TryApplyParameter(project, faceplate, parameter, isSlot: false, out error))
            {
                return false;
            }
        }

        foreach (ComponentParameterRequest slot in request.BindingSlots ?? Array.Empty<ComponentParameterRequest>())
        {
            if (!TryApplyParameter(project, faceplate, slot, isSlot: true, out error))
            {
                return false;
            }
        }

        foreach (FaceplateContextBindingRequest binding in request.ContextBindings ?? Array.Empty<FaceplateContextBindingRequest>())
        {
            if (!TryApplyContextBinding(project, faceplate, binding, out error))
            {
                return false;
            }
        }

        foreach (FaceplateContextCommandRequest command in request.ContextCommands ?? Array.Empty<FaceplateContextCommandRequest>())
        {
            if (!TryApplyContextCommand(project, faceplate, command, out error))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Shows one object of a faceplate a member of the component it opens for, by setting one of
    /// the object's XAML-style properties to a context reference to the member.
    /// </summary>
    /// <remarks>
    /// The member's name is checked against the component, not trusted: an unknown member is
    /// refused here rather than discovered when the faceplate is opened.
    /// </remarks>
    public static bool TryApplyContextBinding(
        MetaProject project,
        FaceplateDefinition faceplate,
        FaceplateContextBindingRequest request,
        out string error)
    {
        error = string.Empty;

        string nodeId = request.NodeId?.Trim() ?? string.Empty;
        string property = request.Property?.Trim() ?? string.Empty;

        if (nodeId.Length == 0 || property.Length == 0)
        {
            error = "A context binding needs the object and the property it shows, for example "
                + "{ \"nodeId\": \"current\", \"property\": \"Binding\", \"member\": \"Current\" }.";
            return false;
        }

        if (faceplate.Nodes.FirstOrDefault(candidate => string.Equals(candidate.Id, nodeId, StringComparison.Ordinal)) is null)
        {
            error = $"Node '{nodeId}' does not exist in faceplate '{faceplate.Id}'.";
            return false;
        }

        if (!TryResolveContextMember(project, faceplate, request.Member, mustBeCommand: false,
                out FaceplateContextMember member, out error))
        {
            return false;
        }

        // Written through the same node-property path as any other faceplate edit.
        string reference = "context." + member.Name;
        if (!TrySetNodeProperty(project, faceplate, nodeId, property, reference, out string writeError))
        {
            error = $"Faceplate '{faceplate.Id}' object '{nodeId}' cannot show '{reference}' in property "
                + $"'{property}': {writeError}";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Raises one of a component's commands from an object of a faceplate, on an event it raises.
    /// The same channel that runs a command a control raises itself, with the context
    /// reference as its target.
    /// </summary>
    public static bool TryApplyContextCommand(
        MetaProject project,
        FaceplateDefinition faceplate,
        FaceplateContextCommandRequest request,
        out string error)
    {
        error = string.Empty;

        string nodeId = request.NodeId?.Trim() ?? string.Empty;
        string commandName = request.Command?.Trim() ?? string.Empty;
        if (nodeId.Length == 0 || commandName.Length == 0)
        {
            error = "Raising a command from a faceplate needs the control and the command, for example "
                + "{ \"nodeId\": \"start\", \"event\": \"Click\", \"command\": \"Start\" }.";
            return false;
        }

        SceneNode? node = faceplate.Nodes.FirstOrDefault(candidate => string.Equals(candidate.Id, nodeId, StringComparison.Ordinal));
        if (node is null)
        {
            error = $"Node '{nodeId}' does not exist in faceplate '{faceplate.Id}'.";
            return false;
        }

        HmiEventType eventType = HmiEventType.Click;
        if (!string.IsNullOrWhiteSpace(request.Event) && !Enum.TryParse(request.Event.Trim(), ignoreCase: true, out eventType))
        {
            error = $"'{request.Event}' is not an event. Use one of: {string.Join(", ", Enum.GetNames<HmiEventType>())}.";
            return false;
        }

        if (!TryResolveContextMember(project, faceplate, commandName, mustBeCommand: true,
                out FaceplateContextMember member, out error))
        {
            return false;
        }

        string target = "context." + member.Name;

        HmiEventHandlerDefinition? handler = node.EventHandlers.FirstOrDefault(candidate => candidate.EventType == eventType);
        if (handler is null)
        {
            handler = new HmiEventHandlerDefinition { EventType = eventType };
            node.EventHandlers.Add(handler);
        }

        string groupId = nodeId + "_" + member.Name;
        HmiActionGroupDefinition? group = handler.Groups.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, groupId, StringComparison.Ordinal));
        if (group is null)
        {
            group = new HmiActionGroupDefinition { Id = groupId, Name = member.Name };
            handler.Groups.Add(group);
        }

        // One command, one action: a second InvokeCommand on the same control replaces the
        // first instead of raising the command twice.
        HmiActionDefinition? existing = group.Actions.FirstOrDefault(action => action.ActionType == HmiActionType.InvokeComponentCommand);
        if (existing is not null)
        {
            existing.Target = target;
            return true;
        }

        group.Actions.Add(new HmiActionDefinition
        {
            Id = "invoke_" + nodeId + "_" + member.Name,
            ActionType = HmiActionType.InvokeComponentCommand,
            Target = target,
        });
        return true;
    }

    /// <summary>
    /// Finds the member of the component a faceplate opens for that a context reference may name,
    /// and refuses, naming what <i>is</i> there, a member that is not.
    /// </summary>
    /// <remarks>
    /// Resolved against every component associated with the faceplate. A faceplate that presents
    /// no component is refused with the one instruction that fixes it.
    /// </remarks>
    private static bool TryResolveContextMember(
        MetaProject project,
        FaceplateDefinition faceplate,
        string? name,
        bool mustBeCommand,
        out FaceplateContextMember member,
        out string error)
    {
        member = null!;
        error = string.Empty;

        IReadOnlyList<ComponentDefinition> components = FaceplateContextSemantics.AssociatedComponents(project, faceplate.Id);
        if (components.Count == 0)
        {
            error = $"Faceplate '{faceplate.Id}' presents no component yet, so it has no interface to refer to. "
                + $"Create the component first, or associate this faceplate with one (SetNodeProperty "
                + $"{{ componentId, property: \"FaceplateId\", value: \"{faceplate.Id}\" }}).";
            return false;
        }

        foreach (ComponentDefinition component in components)
        {
            FaceplateContextMember? resolved = FaceplateContextSemantics.Find(component, name);
            if (resolved is null)
            {
                error = $"Component '{component.Id}' publishes no member '{name}'. It publishes: "
                    + FaceplateContextSemantics.Describe(FaceplateContextSemantics.Members(component)) + ".";
                return false;
            }

            bool isCommand = resolved.Kind == FaceplateContextMemberKind.Command;
            if (mustBeCommand && !isCommand)
            {
                error = $"'{resolved.Name}' is a {resolved.Kind.ToString().ToLowerInvariant()} of component "
                    + $"'{component.Id}', not a command: show it with a context binding instead.";
                return false;
            }
            if (!mustBeCommand && isCommand)
            {
                error = $"'{resolved.Name}' is a command of component '{component.Id}'. A command is raised by "
                    + "contextCommands, not shown as a value.";
                return false;
            }

            member = resolved;
        }

        return true;
    }

    private static bool TryApply(MetaProject project, ComponentDefinition definition,
        ComponentInterfaceRequest request, out string error)
    {
        error = string.Empty;

        // Context bindings and commands belong to a faceplate; a request against a component
        // that carries them is refused rather than accepted and ignored.
        if (request.ContextBindings is { Count: > 0 } || request.ContextCommands is { Count: > 0 })
        {
            error = $"Component '{definition.Id}' is what a faceplate presents; it does not present one "
                + "itself. A context binding belongs to the faceplate, and the faceplate refers to this "
                + "component's members.";
            return false;
        }

        foreach (ComponentParameterRequest parameter in request.Parameters ?? Array.Empty<ComponentParameterRequest>())
        {
            if (!TryApplyParameter(project, definition, parameter, isSlot: false, out error))
            {
                return false;
            }
        }

        foreach (ComponentParameterRequest slot in request.BindingSlots ?? Array.Empty<ComponentParameterRequest>())
        {
            if (!TryApplyParameter(project, definition, slot, isSlot: true, out error))
            {
                return false;
            }
        }

        foreach (ComponentPortRequest port in request.Ports ?? Array.Empty<ComponentPortRequest>())
        {
            if (!TryApplyPort(definition, port, out error))
            {
                return false;
            }
        }

        foreach (ComponentOrientationRuleRequest rule in request.OrientationRules ?? Array.Empty<ComponentOrientationRuleRequest>())
        {
            if (!TryApplyOrientationRule(definition, rule, out error))
            {
                return false;
            }
        }

        foreach (ComponentCommandRequest command in request.Commands ?? Array.Empty<ComponentCommandRequest>())
        {
            if (!TryApplyCommand(definition, command, out error))
            {
                return false;
            }
        }

        foreach (ComponentCommandEventRequest command in request.CommandEvents ?? Array.Empty<ComponentCommandEventRequest>())
        {
            if (!TryApplyCommandEvent(project, definition, command, out error))
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryApplyCommand(ComponentDefinition definition, ComponentCommandRequest request, out string error)
    {
        error = string.Empty;
        string name = request.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            error = "Every command needs a name, for example { \"name\": \"Start\", \"displayName\": \"Пуск\" }.";
            return false;
        }

        ComponentCommandDefinition? existing = definition.Commands.FirstOrDefault(command =>
            string.Equals(command.Name, name, StringComparison.Ordinal));
        if (request.Remove == true)
        {
            if (existing is null)
            {
                error = $"Component '{definition.Id}' publishes no command '{name}' to remove.";
                return false;
            }
            definition.Commands.Remove(existing);
            return true;
        }

        if (!ComponentCommandSemantics.IsValidName(name))
        {
            error = $"'{name}' is not a usable command name. A command name starts with a letter or '_', continues "
                + "with letters, digits, '_' or '-', and is at most 64 characters.";
            return false;
        }

        // Names are unique without regard to case: command wiring matches its target that way.
        if (existing is null && definition.Commands.Any(command =>
                string.Equals(command.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            error = $"Component '{definition.Id}' already publishes a command named '{name}'.";
            return false;
        }

        ComponentCommandDefinition command = existing ?? new ComponentCommandDefinition(name, null);
        if (existing is null)
        {
            definition.Commands.Add(command);
        }

        command.DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? name : request.DisplayName.Trim();
        if (request.Description is not null)
        {
            command.Description = request.Description.Trim();
        }

        if (!string.IsNullOrEmpty(request.Kind))
        {
            if (!Enum.TryParse(request.Kind.Trim(), ignoreCase: true, out ComponentCommandKind kind))
            {
                error = $"'{request.Kind}' is not a command kind. Use one of: {string.Join(", ", Enum.GetNames<ComponentCommandKind>())}.";
                return false;
            }
            command.Kind = kind;
        }

        if (!string.IsNullOrEmpty(request.Confirmation))
        {
            if (!Enum.TryParse(request.Confirmation.Trim(), ignoreCase: true, out ComponentCommandConfirmation confirmation))
            {
                error = $"'{request.Confirmation}' is not a confirmation mode. Use one of: "
                    + $"{string.Join(", ", Enum.GetNames<ComponentCommandConfirmation>())}.";
                return false;
            }
            command.Confirmation = confirmation;
        }

        if (request.Required is { } required)
        {
            command.IsRequired = required;
        }

        if (request.AuthorizationRole is not null)
        {
            command.AuthorizationRole = request.AuthorizationRole.Trim();
        }

        return true;
    }

    /// <summary>
    /// Wires an event of one of the component's nodes to a command: one the component publishes
    /// itself, or one published by a nested component instance. With <c>remove</c>, the wiring is
    /// taken out again.
    /// </summary>
    private static bool TryApplyCommandEvent(
        MetaProject project,
        ComponentDefinition definition,
        ComponentCommandEventRequest request,
        out string error)
    {
        error = string.Empty;

        string nodeId = request.NodeId?.Trim() ?? string.Empty;
        string target = request.Command?.Trim() ?? string.Empty;
        if (nodeId.Length == 0 || target.Length == 0)
        {
            error = "Wiring a command needs both the control and the command, for example "
                + "{ \"nodeId\": \"start_button\", \"event\": \"Click\", \"command\": \"Start\" }.";
            return false;
        }

        SceneNode? node = definition.Nodes.FirstOrDefault(candidate => string.Equals(candidate.Id, nodeId, StringComparison.Ordinal));
        if (node is null)
        {
            error = $"Node '{nodeId}' does not exist in component '{definition.Id}', so it cannot raise a command.";
            return false;
        }

        if (!Enum.TryParse(request.Event ?? "Click", ignoreCase: true, out HmiEventType eventType))
        {
            error = $"'{request.Event}' is not an event a control raises. Use one of: {string.Join(", ", Enum.GetNames<HmiEventType>())}.";
            return false;
        }

        HmiEventHandlerDefinition? handler = node.EventHandlers.FirstOrDefault(candidate => candidate.EventType == eventType);
        HmiActionDefinition? existing = node.EventHandlers
            .Where(candidate => candidate.EventType == eventType)
            .SelectMany(candidate => candidate.Groups)
            .SelectMany(group => group.Actions)
            .FirstOrDefault(action => action.ActionType == HmiActionType.InvokeComponentCommand
                && string.Equals(action.Target, target, StringComparison.OrdinalIgnoreCase));

        if (request.Remove == true)
        {
            if (existing is null)
            {
                error = $"Node '{nodeId}' does not raise command '{target}' on {eventType}.";
                return false;
            }

            // Only the found action is removed; groups and handlers go once they are empty.
            foreach (HmiEventHandlerDefinition candidate in node.EventHandlers.ToArray())
            {
                foreach (HmiActionGroupDefinition owner in candidate.Groups.ToArray())
                {
                    owner.Actions.Remove(existing);
                    if (owner.Actions.Count == 0)
                    {
                        candidate.Groups.Remove(owner);
                    }
                }

                if (candidate.Groups.Count == 0)
                {
                    node.EventHandlers.Remove(candidate);
                }
            }
            return true;
        }

        // A forwarded command has to be published by the nested instance it names.
        if (ComponentCommandSemantics.ParseForwardTarget(target) is (string instanceId, string nestedName))
        {
            ComponentInstanceNode? instance = definition.Nodes
                .OfType<ComponentInstanceNode>()
                .FirstOrDefault(candidate => string.Equals(candidate.Id, instanceId, StringComparison.Ordinal));
            ComponentDefinition? nested = instance is null ? null : IndustrialComponentLibrary.Find(project, instance.DefinitionId);
            if (nested is null || ComponentCommandSemantics.Find(nested, nestedName) is null)
            {
                error = $"Node '{nodeId}' forwards to '{target}', but no nested component of '{definition.Id}' publishes "
                    + $"a command '{nestedName}' on an instance '{instanceId}'. Place the component "
                    + "first (InstantiateComponent with intoComponentId), then forward to its command.";
                return false;
            }
        }
        else if (ComponentCommandSemantics.Find(definition, target) is null)
        {
            error = $"Node '{nodeId}' raises command '{target}', which component '{definition.Id}' does not publish. "
                + "Publish it in the same call under 'commands'.";
            return false;
        }

        if (existing is not null)
        {
            return true;
        }

        handler ??= new HmiEventHandlerDefinition { EventType = eventType };
        if (!node.EventHandlers.Contains(handler))
        {
            node.EventHandlers.Add(handler);
        }

        string groupId = node.Id + "_" + target;
        HmiActionGroupDefinition? group = handler.Groups.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, groupId, StringComparison.OrdinalIgnoreCase));
        if (group is null)
        {
            group = new HmiActionGroupDefinition { Id = groupId, Name = target };
            handler.Groups.Add(group);
        }

        group.Actions.Add(new HmiActionDefinition
        {
            Id = $"{node.Id}_{target}_{eventType}",
            ActionType = HmiActionType.InvokeComponentCommand,
            Target = target,
            Enabled = true,
        });
        return true;
    }

    private static bool TryApplyParameter(
        MetaProject project,
        ComponentDefinition definition,
        ComponentParameterRequest request,
        bool isSlot,
        out string error)
    {
        error = string.Empty;
        string name = request.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            error = isSlot
                ? "Every binding slot needs a name, for example { \"name\": \"State\", \"targets\": [\"body.fillBinding\"] }."
                : "Every parameter needs a name, for example { \"name\": \"Label\", \"targets\": [\"title.text\"] }.";
            return false;
        }

        ComponentParameterDefinition? existing = definition.Parameters.FirstOrDefault(parameter =>
            string.Equals(parameter.Name, name, StringComparison.Ordinal));
        if (request.Remove == true)
        {
            if (existing is null)
            {
                error = $"Component '{definition.Id}' has no {(isSlot ? "binding slot" : "parameter")} '{name}' to remove.";
                return false;
            }
            definition.Parameters.Remove(existing);
            return true;
        }

        string[] targets = (request.Targets ?? Array.Empty<string>())
            .Where(target => !string.IsNullOrWhiteSpace(target))
            .Select(target => target.Trim())
            .ToArray();

        if (isSlot)
        {
            if (targets.Length == 0)
            {
                error = $"Binding slot '{name}' needs at least one target. A slot is a public input that feeds an "
                    + "internal visual property, so it names which property: \"body.fillBinding\".";
                return false;
            }

            // A slot is the public name of a binding source, so each of its targets has to be a
            // property that ends with "Binding".
            string[] notBindings = targets.Where(target => !target.EndsWith("Binding", StringComparison.Ordinal)).ToArray();
            if (notBindings.Length > 0)
            {
                error = $"Binding slot '{name}' has target(s) that are not binding sources: {string.Join(", ", notBindings)}. "
                    + "A slot is declared by the property whose *source* it feeds, so the target ends with \"Binding\" — "
                    + "for example \"body.fillBinding\", \"value.textBinding\".";
                return false;
            }
        }
        else if (targets.Any(target => target.EndsWith("Binding", StringComparison.Ordinal)))
        {
            // The other half of the rule: a target that ends with "Binding" is a slot, not a
            // parameter.
            error = $"Parameter '{name}' targets a binding source ({string.Join(", ", targets.Where(target => target.EndsWith("Binding", StringComparison.Ordinal)))}). "
                + "That is a binding slot, not a configurable parameter: declare it under \"bindingSlots\".";
            return false;
        }

        ComponentParameterDefinition parameter = existing ?? new ComponentParameterDefinition(name, string.Empty, string.Empty);
        if (existing is null)
        {
            definition.Parameters.Add(parameter);
        }

        parameter.DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? name : request.DisplayName.Trim();
        if (request.Description is not null)
        {
            parameter.Description = request.Description.Trim();
        }

        if (!string.IsNullOrEmpty(request.Type))
        {
            if (!Enum.TryParse(request.Type.Trim(), ignoreCase: true, out ComponentParameterType valueType))
            {
                error = $"'{request.Type}' is not a parameter type. Use one of: {string.Join(", ", Enum.GetNames<ComponentParameterType>())}.";
                return false;
            }
            parameter.ValueType = valueType;
        }

        if (!string.IsNullOrEmpty(request.Direction))
        {
            if (!Enum.TryParse(request.Direction.Trim(), ignoreCase: true, out ComponentParameterDirection direction))
            {
                error = $"'{request.Direction}' is not a parameter direction. Use one of: {string.Join(", ", Enum.GetNames<ComponentParameterDirection>())}.";
                return false;
            }
            parameter.Direction = direction;
        }

        if (request.DefaultValue is not null)
        {
            parameter.DefaultValue = request.DefaultValue;
        }

        if (request.Required is { } required)
        {
            parameter.IsRequired = required;
        }

        if (request.Targets is not null || isSlot)
        {
            parameter.Targets.Clear();
            foreach (string target in targets)
            {
                parameter.Targets.Add(target);
            }
        }

        return true;
    }

    private static bool TryApplyPort(ComponentDefinition definition, ComponentPortRequest request, out string error)
    {
        error = string.Empty;
        string id = request.Id?.Trim() ?? string.Empty;
        if (id.Length == 0)
        {
            error = "Every port needs an id, for example { \"id\": \"discharge\", \"anchor\": \"Right\" }.";
            return false;
        }

        ComponentPortDefinition? existing = definition.Ports.FirstOrDefault(port =>
            string.Equals(port.Id, id, StringComparison.Ordinal));
        if (request.Remove == true)
        {
            if (existing is null)
            {
                error = $"Component '{definition.Id}' has no port '{id}' to remove.";
                return false;
            }
            definition.Ports.Remove(existing);
            return true;
        }

        ComponentPortDefinition port = existing ?? new ComponentPortDefinition { Id = id };
        if (existing is null)
        {
            definition.Ports.Add(port);
        }

        port.DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? id : request.DisplayName.Trim();
        if (request.Description is not null)
        {
            port.Description = request.Description.Trim();
        }

        if (!string.IsNullOrEmpty(request.Kind))
        {
            if (!Enum.TryParse(request.Kind.Trim(), ignoreCase: true, out ComponentPortKind kind))
            {
                error = $"'{request.Kind}' is not a port kind. Use one of: {string.Join(", ", Enum.GetNames<ComponentPortKind>())}.";
                return false;
            }
            port.Kind = kind;
        }

        if (!string.IsNullOrEmpty(request.Direction))
        {
            if (!Enum.TryParse(request.Direction.Trim(), ignoreCase: true, out ComponentPortDirection direction))
            {
                error = $"'{request.Direction}' is not a port direction. Use one of: {string.Join(", ", Enum.GetNames<ComponentPortDirection>())}.";
                return false;
            }
            port.Direction = direction;
        }

        if (!string.IsNullOrEmpty(request.Anchor))
        {
            if (!Enum.TryParse(request.Anchor.Trim(), ignoreCase: true, out ComponentPortAnchor anchor))
            {
                error = $"'{request.Anchor}' is not a port side. Use one of: {string.Join(", ", Enum.GetNames<ComponentPortAnchor>())}.";
                return false;
            }
            port.Anchor = anchor;
        }

        if (request.X is { } x)
        {
            port.X = x;
        }

        if (request.Y is { } y)
        {
            port.Y = y;
        }

        if (request.Angle is { } angle)
        {
            port.Angle = angle;
        }

        if (request.MaxConnections is { } maxConnections)
        {
            if (maxConnections < 1)
            {
                error = $"Port '{id}' accepts at least one connection, so maxConnections cannot be {maxConnections}.";
                return false;
            }
            port.MaxConnections = maxConnections;
        }

        return true;
    }

    private static bool TryApplyOrientationRule(ComponentDefinition definition, ComponentOrientationRuleRequest request, out string error)
    {
        error = string.Empty;
        string parameter = request.Parameter?.Trim() ?? string.Empty;
        string value = request.Value?.Trim() ?? string.Empty;
        if (parameter.Length == 0 || value.Length == 0)
        {
            error = "An orientation rule needs both the parameter and the value that turns the ports, for example "
                + "{ \"parameter\": \"Orientation\", \"value\": \"vertical\", \"rotation\": 90 }.";
            return false;
        }

        ComponentPortOrientationRule? existing = definition.PortOrientationRules.FirstOrDefault(rule =>
            string.Equals(rule.Parameter, parameter, StringComparison.OrdinalIgnoreCase)
            && string.Equals(rule.Value, value, StringComparison.OrdinalIgnoreCase));
        if (request.Remove == true)
        {
            if (existing is null)
            {
                error = $"Component '{definition.Id}' has no orientation rule for {parameter} = {value}.";
                return false;
            }
            definition.PortOrientationRules.Remove(existing);
            return true;
        }

        if (definition.Parameters.All(item => !string.Equals(item.Name, parameter, StringComparison.OrdinalIgnoreCase)))
        {
            error = $"Orientation rule names parameter '{parameter}', which component '{definition.Id}' does not declare. "
                + "Add the parameter first: the rule reads it on every instance.";
            return false;
        }

        ComponentPortOrientationRule rule = existing ?? new ComponentPortOrientationRule(parameter, value, 0);
        if (existing is null)
        {
            definition.PortOrientationRules.Add(rule);
        }

        rule.Parameter = parameter;
        rule.Value = value;
        if (request.Rotation is { } rotation)
        {
            rule.Rotation = rotation;
        }

        if (request.CenterX is { } centerX)
        {
            rule.CenterX = centerX;
        }

        if (request.CenterY is { } centerY)
        {
            rule.CenterY = centerY;
        }

        return true;
    }

    /// <summary>
    /// Configuration of one node: the matching instance override when it has one, otherwise
    /// the node's own property. Empty when either does not exist.
    /// </summary>
    public static string ReadNode(ComponentDefinition definition, string nodeId, string property)
    {
        ArgumentNullException.ThrowIfNull(definition);
        SceneNode? node = definition.Nodes.FirstOrDefault(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal));
        if (node is null)
        {
            return string.Empty;
        }

        // An instance's Overrides map is what SetNodeProperty writes for a published parameter,
        // so that is what is reported for it.
        if (node is ComponentInstanceNode child)
        {
            if (child.Overrides.TryGetValue(property?.Trim() ?? string.Empty, out string? overridden))
            {
                return overridden;
            }
        }

        System.Reflection.PropertyInfo? info = node.GetType().GetProperty(
            property ?? string.Empty,
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
        return info?.GetValue(node)?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// What an instance does when the operator acts: which actions each published command of
    /// its component is mapped to, ordered by command name.
    /// </summary>
    /// <remarks>
    /// A command nobody has mapped is returned unmapped rather than as a button that does
    /// nothing, so the caller is handed that fact instead of having to discover it from a
    /// silent click.
    /// </remarks>
    public static IReadOnlyList<ComponentCommandState> ReadCommandMappings(
        MetaProject project,
        ComponentInstanceNode instance)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(instance);

        ComponentDefinition? definition = IndustrialComponentLibrary.Find(project, instance.DefinitionId);
        if (definition is null)
        {
            return Array.Empty<ComponentCommandState>();
        }

        return definition.Commands
            .OrderBy(command => command.Name, StringComparer.Ordinal)
            .Select(command =>
            {
                instance.CommandMappings.TryGetValue(command.Name, out ComponentCommandMappingDefinition? mapping);
                bool mapped = mapping is not null && mapping.Actions.Count > 0;
                return new ComponentCommandState(
                    command.Name,
                    string.IsNullOrWhiteSpace(command.DisplayName) ? command.Name : command.DisplayName,
                    command.Description,
                    command.Kind.ToString(),
                    command.IsRequired,
                    command.Confirmation.ToString(),
                    command.AuthorizationRole,
                    mapped,
                    mapped ? mapping!.Id : null,
                    mapped ? mapping!.Actions.Select(action => action.ActionType.ToString()).ToArray() : Array.Empty<string>(),
                    mapped && mapping!.Actions.All(action => action.Enabled));
            })
            .ToArray();
    }

    /// <summary>
    /// Maps one published command of an instance to the actions the operator's action raises, or
    /// removes the mapping so the command reads as unmapped. Naming a command the component does
    /// not publish is refused, and says what it does publish.
    /// </summary>
    public static bool TrySetCommandMapping(
        MetaProject project,
        ComponentInstanceNode instance,
        string commandName,
        ComponentCommandMappingDefinition? mapping,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(instance);
        error = string.Empty;

        ComponentDefinition? definition = IndustrialComponentLibrary.Find(project, instance.DefinitionId);
        if (definition is null)
        {
            error = $"Instance '{instance.Id}' references missing component '{instance.DefinitionId}'.";
            return false;
        }

        ComponentCommandDefinition? command = ComponentCommandSemantics.Find(definition, commandName);
        if (command is null)
        {
            error = $"Component '{definition.Id}' publishes no command '{commandName}'. Commands: "
                + $"{DescribeNames(definition.Commands.Select(item => item.Name))}.";
            return false;
        }

        if (mapping is null)
        {
            instance.CommandMappings.Remove(command.Name);
            return true;
        }

        if (mapping.Actions.Count == 0)
        {
            error = $"Command '{command.Name}' was given a mapping with no actions. Either map it to at least one "
                + "action, or leave it unmapped (remove the mapping), which is reported as unmapped rather than as a "
                + "command that silently does nothing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(mapping.Id))
        {
            mapping.Id = $"action_{instance.Id}_{command.Name}".ToLowerInvariant();
        }

        instance.CommandMappings[command.Name] = mapping;
        return true;
    }

    private static string DescribeNames(IEnumerable<string> names)
    {
        string[] all = names.ToArray();
        return all.Length == 0 ? "none" : string.Join(", ", all);
    }

    // ---------------------------------------------------------------------
    // Reuse, and the settings that reuse leaves behind.
    //
    // An instance is configured through its component's parameters, and its settings and
    // bindings name the parameter they feed. When a component unpublishes or renames a
    // parameter or command, the instance settings that named it are left pointing at nothing.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Every instance of a component, with the screen or component that holds it: screens first,
    /// then components, each ordered by id.
    /// </summary>
    public static IEnumerable<(string Owner, ComponentInstanceNode Instance)> Instances(MetaProject project, string componentId)
    {
        ArgumentNullException.ThrowIfNull(project);

        foreach (ScreenDefinition screen in project.Screens.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            foreach (ComponentInstanceNode instance in screen.Nodes.OfType<ComponentInstanceNode>()
                .Where(item => string.Equals(item.DefinitionId, componentId, StringComparison.Ordinal)))
            {
                yield return (screen.Id, instance);
            }
        }

        foreach (ComponentDefinition component in project.Components.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            foreach (ComponentInstanceNode instance in component.Nodes.OfType<ComponentInstanceNode>()
                .Where(item => string.Equals(item.DefinitionId, componentId, StringComparison.Ordinal)))
            {
                yield return (component.Id, instance);
            }
        }
    }

    /// <summary>
    /// Removes, from every instance of a component, the settings and bindings that name a
    /// parameter the component no longer declares, and the command mappings that name a command
    /// it no longer publishes.
    /// </summary>
    /// <returns>
    /// What was removed, one entry per instance, in the order the walk visits them. Empty when
    /// nothing dangled, so the caller can say so rather than printing nothing.
    /// </returns>
    /// <remarks>
    /// A parameter that was <i>renamed</i> is removed by the same rule; the caller is handed the
    /// removal list and re-applies the configuration under the new name.
    /// </remarks>
    public static IReadOnlyList<string> ReconcileInstances(
        MetaProject project,
        ComponentDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(definition);

        HashSet<string> published = definition.Parameters
            .Select(parameter => parameter.Name)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<string> commands = definition.Commands
            .Select(command => command.Name)
            .ToHashSet(StringComparer.Ordinal);

        List<string> removed = new();
        foreach ((string owner, ComponentInstanceNode instance) in Instances(project, definition.Id))
        {
            List<string> dropped = instance.Overrides.Keys
                .Concat(instance.ParameterBindings.Keys)
                .Where(key => !published.Contains(key))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToList();

            foreach (string key in dropped)
            {
                instance.Overrides.Remove(key);
                instance.ParameterBindings.Remove(key);
            }

            // A mapping for a command the component no longer publishes is mapped to nothing.
            foreach (string key in instance.CommandMappings.Keys.Where(key => !commands.Contains(key)).ToArray())
            {
                instance.CommandMappings.Remove(key);
                dropped.Add($"command {key}");
            }

            if (dropped.Count > 0)
            {
                removed.Add($"{owner}/{instance.Id}: {string.Join(", ", dropped)}");
            }
        }

        return removed;
    }

    /// <summary>
    /// What a configuration surface reports for one parameter: who it is, what it does, and
    /// which nodes it drives.
    /// </summary>
    public static object Describe(ComponentParameterDefinition parameter)
    {
        return new
        {
            parameter.Name,
            parameter.DisplayName,
            parameter.Description,
            ValueKind = parameter.ValueType.ToString(),
            Direction = parameter.Direction.ToString(),
            parameter.DefaultValue,
            parameter.IsRequired,
            Targets = parameter.Targets.ToArray(),
            IsBindingSlot = ComponentParameterSemantics.IsBindable(parameter),
        };
    }

    private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
