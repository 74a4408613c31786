using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrareTor.ProjectModel;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Exposes the Studio's open project through <see cref="IProjectEditTarget"/>
/// so the embedded agent's tools drive the same objects the UI binds to.
///
/// <para>The agent works on the live model, never on the file: it sees the
/// unsaved edits a person has made, and its changes appear in the open
/// editors the way the person's own would.
/// Persisting stays the host's decision, through <see cref="SaveAsync"/>.</para>
/// </summary>
public sealed class LiveProjectEditTarget : IProjectEditTarget
{
    private readonly StudioViewModel _studio;

    public LiveProjectEditTarget(StudioViewModel studio)
    {
        _studio = studio;
    }

    public string ProjectId => _studio.ProjectId;

    public string ProjectPath => _studio.ProjectFilePath ?? string.Empty;

    public MetaProject Project => _studio.Project;

    /// <summary>
    /// ToArray returns a snapshot, so screens added later do not appear in a list a caller already
    /// holds.
    /// </summary>
    public IReadOnlyList<ScreenDefinition> Screens => _studio.Project.Screens.ToArray();

    public bool TryAddConnectionDevice(
        ConnectionDefinition connection,
        DeviceDefinition device,
        out string error)
    {
        // The device is pointed at the connection it is added with, replacing any connection id it
        // carried.
        device.ConnectionId = connection.Id;
        return _studio.TryAddDeviceWithConnection(connection, device, out error);
    }

    public bool TryAddDevice(DeviceDefinition device, out string error) =>
        _studio.TryAddDevice(device, out error);

    public bool TryAddTags(IReadOnlyList<TagDefinition> tags, out string error) =>
        _studio.TryAddTags(tags, out error);

    public bool TryUpdateTag(string originalId, TagDefinition updated, out string error) =>
        _studio.TryUpdateTag(originalId, updated, out error);

    public bool TryPatchTag(AgentTagPatch patch, out string error) =>
        _studio.TryPatchTag(patch, out error);

    public bool TryAddScreen(ScreenDefinition screen, out string error) =>
        _studio.TryAddScreen(screen, out error);

    public bool TryAddComponent(ComponentDefinition component, out string error) =>
        _studio.TryAddLibraryDefinition(component, out error);

    /// <summary>
    /// Places a new node on an already open screen through the same
    /// <c>InsertNodeCommand</c> the palette uses. Reporting the new node id is
    /// what makes the call composable: without it the next step has nothing
    /// exact to move, select, update or rebind.
    ///
    /// <para>The command picks the insertion point and the display type
    /// itself, exactly as a palette insert does. <paramref name="x"/>
    /// and <paramref name="y"/>, when given, are applied afterwards through
    /// the node property writer.</para>
    /// </summary>
    public bool TryAddNode(
        string screenId,
        string kind,
        double? x,
        double? y,
        out string nodeId,
        out string error)
    {
        nodeId = null;
        error = string.Empty;

        var document = FindDocument(screenId);
        if (document is null)
        {
            error = "Screen '" + screenId + "' is not open in Studio, so a node cannot be inserted into it.";
            return false;
        }

        // The ids are captured before the insert because the command does not return the node it
        // creates. The new node is the first one whose id was not there before. If the insert adds
        // nothing, no such node exists and the call fails.
        var before = document.Screen.Nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        document.InsertNodeCommand.Execute(new NodeInsertionRequest(kind, x, y, null));

        // When an insert adds more than one node, only the first unseen one in list order is
        // reported.
        var created = document.Screen.Nodes.FirstOrDefault(node => !before.Contains(node.Id));
        if (created is null)
        {
            error = "The palette does not offer a '" + kind + "' node, or the insert was refused.";
            return false;
        }

        nodeId = created.Id;
        // Coordinates are formatted with the invariant culture, so 12.5 becomes "12.5" and not
        // "12,5" under a comma-decimal UI culture. If x fails here, the node stays on the screen,
        // and the error comes from the property writer.
        if (x is not null && !TrySetNodeProperty(screenId, nodeId, "x", ((double)x).ToString(System.Globalization.CultureInfo.InvariantCulture), out error))
        {
            return false;
        }

        if (y is not null && !TrySetNodeProperty(screenId, nodeId, "y", ((double)y).ToString(System.Globalization.CultureInfo.InvariantCulture), out error))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets a property through the Inspector's own <c>InspectorPropertyViewModel</c>
    /// when the Inspector shows it as a row, so the value goes through the
    /// same rules as a person's edit. A property without such a row is
    /// written by the node property writer, then the document is regenerated.
    /// </summary>
    public bool TrySetNodeProperty(string screenId, string nodeId, string property, string value, out string error)
    {
        error = string.Empty;
        var document = FindDocument(screenId);
        if (document is null)
        {
            error = "Screen '" + screenId + "' is not open in Studio.";
            return false;
        }

        if (document.Screen.Nodes.All(node => !string.Equals(node.Id, nodeId, StringComparison.Ordinal)))
        {
            error = $"Node '{nodeId}' does not exist on screen '{screenId}'.";
            return false;
        }

        // Selecting the node makes InspectorProperties show this node's rows, so the lookup below
        // finds the row for this node and not for whatever was selected before.
        document.SelectedNodeId = nodeId;
        var inspected = document.InspectorProperties.FirstOrDefault(
            item => string.Equals(item.Key, property, StringComparison.OrdinalIgnoreCase));
        if (inspected is null)
        {
            // A property the Inspector does not show as a row is written by
            // the node writer; shown rows go through the inspector so
            // validation and geometry rules stay in one place.
            if (!NodePropertyWriter.TryWrite(
                    document.Screen.Nodes.First(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal)),
                    property,
                    value,
                    out error))
            {
                return false;
            }

            // The writer changed the node model directly, so the MetaML text is rebuilt from the
            // screen and the document is marked unsaved, as an Inspector edit would leave it.
            document.MetaMlText = new MetaML.ScreenMetaMlSerializer().Serialize(document.Screen);
            document.IsDirty = true;
            return true;
        }

        // The value is read back after assigning it. A row that keeps its old value, or stores any
        // spelling other than the exact string given, fails the ordinal comparison below.
        inspected.Value = value;

        // The inspector refuses a value it cannot carry and leaves the node
        // untouched; the agent is told why.
        if (!string.Equals(inspected.Value, value, StringComparison.Ordinal))
        {
            error = $"The value '{value}' was refused for property '{property}'.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Values go straight into each node's own x/y/width/height, not through
    /// the inspector's string spelling, so a number lands without any
    /// text conversion getting in the way.
    /// </summary>
    public bool TryArrangeNodes(string screenId, IReadOnlyList<NodeGeometryChange> changes, out string error)
    {
        error = string.Empty;
        var document = FindDocument(screenId);
        if (document is null)
        {
            error = "Screen '" + screenId + "' is not open in Studio.";
            return false;
        }

        // Every id is resolved before any node is touched. A missing id therefore returns with no
        // node moved or resized, and nothing is regenerated.
        var targets = new List<(SceneNode Node, NodeGeometryChange Change)>(changes.Count);
        foreach (var change in changes)
        {
            var node = document.Screen.Nodes.FirstOrDefault(
                item => string.Equals(item.Id, change.NodeId, StringComparison.Ordinal));
            if (node is null)
            {
                error = $"Node '{change.NodeId}' does not exist on screen '{screenId}'.";
                return false;
            }

            targets.Add((node, change));
        }

        // All four values are written for every change. A change that means to move a node must
        // still carry its current width and height.
        foreach (var (node, change) in targets)
        {
            node.X = change.X;
            node.Y = change.Y;
            node.Width = change.Width;
            node.Height = change.Height;
        }

        // An empty change list still regenerates the text and marks the document dirty.
        document.MetaMlText = new MetaML.ScreenMetaMlSerializer().Serialize(document.Screen);
        document.IsDirty = true;
        return true;
    }

    /// <summary>
    /// Places the component on a screen as a
    /// <see cref="ComponentInstanceNode"/>, or nests a
    /// <see cref="ComponentInstanceNode"/> of it inside another definition.
    /// On a screen everything funnels through <see cref="TrySetNodeProperty"/> /
    /// <see cref="TrySetComponentParameter"/> /
    /// <see cref="TryBindComponentParameter"/> afterwards, so defaults,
    /// overrides and bindings all land through the same writers.
    /// </summary>
    public bool TryInstantiateComponent(
        string screenId,
        string definitionId,
        IReadOnlyDictionary<string, string> parameters,
        IReadOnlyDictionary<string, string> bindings,
        string context,
        string containerId,
        double x,
        double y,
        double width,
        double height,
        out string nodeId,
        out string error)
    {
        nodeId = null;
        // The definition is resolved through the library lookup, so a platform-provided component
        // can be instantiated even though it cannot be edited.
        if (IndustrialComponentLibrary.Find(Project, definitionId) is null)
        {
            error = "Component '" + definitionId + "' does not exist in this project.";
            return false;
        }

        // Placing straight into a definition: one call instead of
        // TryAddComponentNode plus separate setters. Everything lands through
        // the same ComponentDefinitionWriter calls those single operations use.
        if (!string.IsNullOrEmpty(containerId))
        {
            var target = FindEditableDefinition(containerId, out error);
            if (target is null)
            {
                return false;
            }

            // The container is edited as a staged copy and installed as a whole at the end. Any
            // failure before that leaves the library definition as it was.
            var staged = ComponentDefinitionWriter.Copy(target, target.Id, target.Name);
            if (!ComponentDefinitionWriter.TryAddNode(
                    Project, staged, "ComponentInstance", definitionId, x, y,
                    out nodeId, out error))
            {
                return false;
            }

            // The out parameter is copied to a local because C# does not let a lambda capture an
            // out parameter.
            var createdNestedId = nodeId;
            var created = staged.Nodes.OfType<ComponentInstanceNode>()
                .First(item => string.Equals(item.Id, createdNestedId, StringComparison.Ordinal));
            // The revision is stamped so the instance records which revision of the definition it
            // was placed from. An unresolved definition leaves it empty.
            created.DefinitionVersion = IndustrialComponentLibrary.Find(Project, definitionId)?.Revision ?? string.Empty;
            created.Context = context ?? string.Empty;
            created.Width = width;
            created.Height = height;

            // Null parameter or binding maps are treated as empty.
            foreach (var parameter in parameters ?? new Dictionary<string, string>(StringComparer.Ordinal))
            {
                if (!ComponentDefinitionWriter.TrySetNodeProperty(
                        Project, staged, createdNestedId, parameter.Key, parameter.Value, out error))
                {
                    return false;
                }
            }

            foreach (var binding in bindings ?? new Dictionary<string, string>(StringComparer.Ordinal))
            {
                // Bindings are written straight into the map. A binding for the same key replaces
                // the earlier one.
                created.ParameterBindings[binding.Key] = binding.Value;
            }

            return _studio.TryUpdateLibraryDefinition(target.Id, staged, out error);
        }

        // The container path above takes precedence, so screenId is only checked when no container
        // was given.
        if (string.IsNullOrEmpty(screenId))
        {
            error = "An instance is placed either on a screen or inside a component definition.";
            return false;
        }

        // "Component:" plus the definition id is the palette kind for an instance of that
        // definition. A kind the palette does not offer makes TryAddNode fail.
        if (!TryAddNode(screenId, "Component:" + definitionId, x, y, out nodeId, out error))
        {
            return false;
        }

        // A component instance must be recognisable when the agent reads the
        // screen back: "this is an instance of definition X at revision Y",
        // not just the expanded primitives, so the new node is found and
        // stamped here.
        var document = FindDocument(screenId);
        // Copied to a local for the same reason as above, so the lambda below can use it.
        var createdId = nodeId;
        var createdNode = document?.Screen.Nodes.FirstOrDefault(
            node => string.Equals(node.Id, createdId, StringComparison.Ordinal)) as ComponentInstanceNode;
        // If the inserted node is not a ComponentInstanceNode, stamping is skipped. The remaining
        // property writes still run against it.
        if (createdNode is not null)
        {
            createdNode.DefinitionId = definitionId;
            createdNode.DefinitionVersion = IndustrialComponentLibrary.Find(Project, definitionId)?.Revision ?? string.Empty;
            document.MetaMlText = new MetaML.ScreenMetaMlSerializer().Serialize(document.Screen);
            document.IsDirty = true;
        }

        // The same writer applies the size the agent composed, so a one-call
        // instantiate and an instantiate followed by property updates end
        // up the same.
        if (!string.IsNullOrWhiteSpace(context)
            && !TrySetNodeProperty(screenId, nodeId, "context", context, out error))
        {
            return false;
        }

        // A failure from here on returns false with the node already on the screen and every
        // earlier write still in place.
        if (!TrySetNodeProperty(screenId, nodeId, "width", width.ToString(System.Globalization.CultureInfo.InvariantCulture), out error)
            || !TrySetNodeProperty(screenId, nodeId, "height", height.ToString(System.Globalization.CultureInfo.InvariantCulture), out error))
        {
            return false;
        }

        // Parameter overrides and property bindings travel with the
        // instantiation itself so composing a component graphically takes one
        // call, not three.
        foreach (var parameter in parameters ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            if (!TrySetComponentParameter(screenId, nodeId, parameter.Key, parameter.Value, out error))
            {
                return false;
            }
        }

        foreach (var binding in bindings ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            if (!TryBindComponentParameter(screenId, nodeId, binding.Key, binding.Value, out error))
            {
                return false;
            }
        }

        return true;
    }

    // A component sitting in the project library can always be updated; a
    // built-in one can only be duplicated into the library first.
    private ComponentDefinition FindEditableDefinition(string componentId, out string error)
    {
        // Only components in the project library are editable. Platform members are not found
        // here, even though the library lookup knows them.
        var component = Project.FindComponent(componentId);
        if (component is not null)
        {
            error = string.Empty;
            return component;
        }

        error = IndustrialComponentLibrary.IsBuiltin(componentId)
            ? "Component '" + componentId + "' is provided by the platform and cannot be edited. Duplicate it into this project (DuplicateComponent), then edit the copy."
            : "Component '" + componentId + "' does not exist in this project.";
        return null;
    }

    /// <summary>
    /// A definition edit through the library's one update path: a copy is
    /// edited through the writers, then installed as a whole. Nothing is
    /// written to disk; the host owns that.
    /// </summary>
    private bool EditDefinition(string componentId, Func<ComponentDefinition, (bool Ok, string Error)> edit, out string error)
    {
        var component = FindEditableDefinition(componentId, out error);
        if (component is null)
        {
            return false;
        }

        // The edit runs on a copy, so an edit that fails partway leaves the installed definition
        // unchanged. Only a successful edit is installed.
        var copy = ComponentDefinitionWriter.Copy(component, component.Id, component.Name);
        var (ok, failure) = edit(copy);
        if (!ok)
        {
            error = failure;
            return false;
        }

        return _studio.TryUpdateLibraryDefinition(componentId, copy, out error);
    }

    /// <inheritdoc />
    public bool TryAddComponentNode(
        string componentId, string kind, string definitionId, double? x, double? y,
        out string nodeId, out string error)
    {
        // The created id is collected through a local because the out parameter cannot be assigned
        // inside the lambda. It stays null when the definition is not editable or the add fails.
        string created = null;
        bool ok = EditDefinition(componentId, copy => Describe(
            ComponentDefinitionWriter.TryAddNode(Project, copy, kind, definitionId, x, y, out created, out var failure),
            failure), out error);
        nodeId = created;
        return ok;
    }

    /// <inheritdoc />
    public bool TrySetComponentProperty(
        string componentId, string nodeId, string property, string value, out string error)
    {
        return EditDefinition(componentId, copy =>
        {
            string failure;
            // A blank node id addresses a property of the definition itself. Any other value
            // addresses one of its nodes.
            return string.IsNullOrWhiteSpace(nodeId)
                ? Describe(ComponentDefinitionWriter.TrySetProperty(Project, copy, property, value, out failure), failure)
                : Describe(ComponentDefinitionWriter.TrySetNodeProperty(Project, copy, nodeId, property, value, out failure), failure);
        }, out error);
    }

    /// <inheritdoc />
    public bool TryDeleteComponentNodes(string componentId, IReadOnlyList<string> nodeIds, out string error)
    {
        return EditDefinition(componentId, copy => Describe(
            ComponentDefinitionWriter.TryDeleteNodes(copy, nodeIds, out var failure), failure), out error);
    }

    /// <inheritdoc />
    public bool TryArrangeComponentNodes(
        string componentId, IReadOnlyList<NodeGeometryChange> changes, out string error)
    {
        return EditDefinition(componentId, copy => Describe(
            ComponentDefinitionWriter.TryArrangeNodes(copy, changes, out var failure), failure), out error);
    }

    /// <inheritdoc />
    public bool TryDefineComponentInterface(
        string componentId, ComponentInterfaceRequest request, out string error)
    {
        return EditDefinition(componentId, copy => Describe(
            ComponentDefinitionWriter.TryApplyInterface(Project, copy, request, out var failure), failure), out error);
    }

    /// <inheritdoc />
    public bool TryAddFaceplate(FaceplateDefinition faceplate, string componentId, out string error)
    {
        error = string.Empty;
        // A blank component id adds a standalone faceplate. A named component must exist before
        // anything is added, so a wrong id leaves the project unchanged.
        var targetComponent = string.IsNullOrWhiteSpace(componentId) ? null : Project.FindComponent(componentId);
        if (!string.IsNullOrWhiteSpace(componentId) && targetComponent is null)
        {
            error = "Component '" + componentId + "' does not exist, so the faceplate cannot present it.";
            return false;
        }

        if (!_studio.TryAddFaceplateDefinition(faceplate, out error))
        {
            return false;
        }

        // Presenting a component behind this faceplate is exactly "edit the
        // definition, set its FaceplateId" — the same component copy path as
        // any other definition edit.
        if (targetComponent is null)
        {
            return true;
        }

        // The faceplate is already added at this point. If installing the updated component fails,
        // the faceplate stays in the project and the call still returns false.
        var copy = ComponentDefinitionWriter.Copy(targetComponent, targetComponent.Id, targetComponent.Name);
        copy.FaceplateId = faceplate.Id;
        return _studio.TryUpdateLibraryDefinition(targetComponent.Id, copy, out error);
    }

    /// <inheritdoc />
    public bool TryAddFaceplateNode(
        string faceplateId, string kind, string definitionId, double? x, double? y,
        out string nodeId, out string error)
    {
        string created = null;
        bool ok = EditFaceplate(faceplateId, copy => Describe(
            ComponentDefinitionWriter.TryAddNode(Project, copy, kind, definitionId, x, y, out created, out var failure),
            failure), out error);
        nodeId = created;
        return ok;
    }

    /// <inheritdoc />
    public bool TrySetFaceplateProperty(
        string faceplateId, string nodeId, string property, string value, out string error)
    {
        return EditFaceplate(faceplateId, copy =>
        {
            string failure;
            return string.IsNullOrWhiteSpace(nodeId)
                ? Describe(ComponentDefinitionWriter.TrySetProperty(Project, copy, property, value, out failure), failure)
                : Describe(ComponentDefinitionWriter.TrySetNodeProperty(Project, copy, nodeId, property, value, out failure), failure);
        }, out error);
    }

    /// <inheritdoc />
    public bool TryDeleteFaceplateNodes(string faceplateId, IReadOnlyList<string> nodeIds, out string error)
    {
        return EditFaceplate(faceplateId, copy => Describe(
            ComponentDefinitionWriter.TryDeleteNodes(copy, nodeIds, out var failure), failure), out error);
    }

    /// <inheritdoc />
    public bool TryArrangeFaceplateNodes(
        string faceplateId, IReadOnlyList<NodeGeometryChange> changes, out string error)
    {
        return EditFaceplate(faceplateId, copy => Describe(
            ComponentDefinitionWriter.TryArrangeNodes(copy, changes, out var failure), failure), out error);
    }

    /// <inheritdoc />
    public bool TryDefineFaceplateInterface(
        string faceplateId, ComponentInterfaceRequest request, out string error)
    {
        // The cast relies on the copy of a faceplate being a FaceplateDefinition. Any other type
        // throws InvalidCastException.
        return EditFaceplate(faceplateId, copy => Describe(
            ComponentDefinitionWriter.TryApplyFaceplateInterface(Project, (FaceplateDefinition)copy, request, out var failure), failure), out error);
    }

    // A faceplate is a definition in the same table, so the same
    // edit-a-copy-then-install path applies; it is looked up among the
    // project's faceplates instead of its library components.
    private bool EditFaceplate(
        string faceplateId, Func<ComponentDefinition, (bool Ok, string Error)> edit, out string error)
    {
        error = string.Empty;
        var faceplate = Project.FindFaceplate(faceplateId);
        if (faceplate is null)
        {
            error = "Faceplate '" + faceplateId + "' does not exist in this project.";
            return false;
        }

        var copy = ComponentDefinitionWriter.Copy(faceplate, faceplate.Id, faceplate.Name);
        var (ok, failure) = edit(copy);
        if (!ok)
        {
            error = failure;
            return false;
        }

        // Faceplates are installed through the same library update as components, keyed by the
        // faceplate id.
        return _studio.TryUpdateLibraryDefinition(faceplateId, copy, out error);
    }

    // Turns a writer's result and its out error into the tuple the edit
    // closures return.
    private static (bool Ok, string Error) Describe(bool ok, string error) => (ok, error);

    /// <inheritdoc />
    public bool TrySetInstanceCommandMapping(
        string screenId, string nodeId, string command,
        ComponentCommandMappingDefinition mapping, out string error)
    {
        error = string.Empty;
        // An open editor's undo history does not know about a raw write, so a
        // later autosave or command would silently revert this.
        if (FindDocument(screenId) is not null)
        {
            error = DocumentViewModel.XmlDraftConflictMessage;
            return false;
        }

        // The mapping is written into the project's screen model, not into an editor's copy, which
        // is why an open editor is refused above.
        var instance = Project.FindScreen(screenId)?.Nodes
            .OfType<ComponentInstanceNode>()
            .FirstOrDefault(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal));
        if (instance is null)
        {
            error = $"Node '{nodeId}' is not a component instance on screen '{screenId}'.";
            return false;
        }

        // The writer may refuse the command or mapping, and its error is passed on unchanged.
        if (!ComponentDefinitionWriter.TrySetCommandMapping(Project, instance, command, mapping, out error))
        {
            return false;
        }

        // An open editor still holds its own copy of the screen; refresh it so
        // the canvas shows the new mapping instead of silently diverging.
        var document = FindDocument(screenId);
        if (document is not null)
        {
            document.RefreshFromModel();
            document.IsDirty = true;
        }

        return true;
    }

    /// <inheritdoc />
    public bool TryDuplicateComponent(string sourceId, string newId, string name, out string error)
    {
        var source = IndustrialComponentLibrary.Find(Project, sourceId);
        if (source is null)
        {
            error = "Component '" + sourceId + "' does not exist in this project.";
            return false;
        }

        // The library is shared with faceplates and platform members, so the
        // identifier has to be unique across all of them, not just within the
        // library.
        if (Project.FindComponent(newId) is not null
            || Project.FindFaceplate(newId) is not null
            || IndustrialComponentLibrary.IsBuiltin(newId))
        {
            error = "Component id '" + newId + "' is already used.";
            return false;
        }

        ComponentDefinition copy;
        // Copy signals a definition it cannot duplicate with InvalidOperationException. That is
        // reported as an error and not thrown to the agent's tool.
        try
        {
            copy = ComponentDefinitionWriter.Copy(source, newId, name);
        }
        catch (InvalidOperationException ex)
        {
            error = ex.Message;
            return false;
        }

        return _studio.TryAddLibraryDefinition(copy, out error);
    }

    /// <inheritdoc />
    public bool TryInstantiateComponents(
        string screenId, string definitionId, IReadOnlyList<ComponentPlacement> placements,
        string context, out IReadOnlyList<string> nodeIds, out string error)
    {
        // The list is handed out before the loop. On a failure, the caller still sees the ids of
        // the instances already placed, which remain on the screen.
        var ids = new List<string>(placements.Count);
        nodeIds = ids;
        foreach (var placement in placements)
        {
            // A null container means every placement goes onto the screen, each through the
            // single-instance path with the shared context.
            if (!TryInstantiateComponent(
                    screenId, definitionId, placement.Parameters, placement.Bindings, context, null,
                    placement.X, placement.Y, placement.Width, placement.Height,
                    out var nodeId, out error))
            {
                return false;
            }

            ids.Add(nodeId);
        }

        error = string.Empty;
        return true;
    }

    /// <inheritdoc />
    public bool TryAddProcessConnection(
        string screenId, ProcessConnectionDefinition connection, out string error)
    {
        error = string.Empty;
        var document = FindDocument(screenId);
        if (document is null)
        {
            error = "Screen '" + screenId + "' is not open in Studio.";
            return false;
        }

        // The lookup resolves both project and platform definitions, so connection endpoints can
        // be checked against either.
        if (!ProcessConnectionWriter.TryAddValidated(
                document.Screen,
                connection,
                id => IndustrialComponentLibrary.Find(Project, id),
                out error))
        {
            return false;
        }

        Regenerate(document);
        return true;
    }

    /// <inheritdoc />
    public bool TrySetProcessConnectionProperty(
        string screenId, string connectionId, string property, string value, out string error)
    {
        error = string.Empty;
        var document = FindDocument(screenId);
        if (document is null)
        {
            error = "Screen '" + screenId + "' is not open in Studio.";
            return false;
        }

        var connection = document.Screen.Connections
            .FirstOrDefault(item => string.Equals(item.Id, connectionId, StringComparison.Ordinal));
        if (connection is null)
        {
            error = $"Process connection '{connectionId}' does not exist on screen '{screenId}'.";
            return false;
        }

        if (!ProcessConnectionWriter.TrySetValidated(
                document.Screen,
                connection,
                property,
                value,
                id => IndustrialComponentLibrary.Find(Project, id),
                out error))
        {
            return false;
        }

        Regenerate(document);
        return true;
    }

    /// <inheritdoc />
    public bool TrySetComponentParameter(
        string screenId, string nodeId, string parameter, string value, out string error)
    {
        return EditComponentParameter(screenId, nodeId, parameter, value, asSource: false, out error);
    }

    /// <inheritdoc />
    public bool TryBindComponentParameter(
        string screenId, string nodeId, string parameter, string source, out string error)
    {
        return EditComponentParameter(screenId, nodeId, parameter, source, asSource: true, out error);
    }

    /// <summary>
    /// Regenerates the open document's MetaML from its screen model and
    /// marks it unsaved, the same state a person's edit leaves behind.
    /// </summary>
    private static void Regenerate(DocumentViewModel document)
    {
        document.MetaMlText = new MetaML.ScreenMetaMlSerializer().Serialize(document.Screen);
        document.IsDirty = true;
    }

    /// <summary>
    /// When the inspector shows the parameter, the value goes through that
    /// row exactly as a person would type it. Otherwise a static value goes
    /// in the node's Overrides map and a binding into
    /// <see cref="ComponentInstanceNode.ParameterBindings"/>. Overriding a
    /// parameter back to its declared default removes the override instead of
    /// pinning an equal value.
    /// </summary>
    private bool EditComponentParameter(
        string screenId, string nodeId, string parameter, string value, bool asSource, out string error)
    {
        error = string.Empty;
        var document = FindDocument(screenId);
        if (document is null)
        {
            error = "Screen '" + screenId + "' is not open in Studio.";
            return false;
        }

        // Only a ComponentInstanceNode with this id qualifies. A plain node with the same id is
        // reported as not an instance.
        var instance = document.Screen.Nodes
            .FirstOrDefault(item => item is ComponentInstanceNode && string.Equals(item.Id, nodeId, StringComparison.Ordinal))
            as ComponentInstanceNode;
        if (instance is null)
        {
            error = $"Node '{nodeId}' is not a component instance on screen '{screenId}'.";
            return false;
        }

        // The definition is taken from the document's own component table. An instance whose
        // definition the document cannot resolve cannot take parameters.
        if (!document.Components.TryGetValue(instance.DefinitionId, out var component))
        {
            error = $"The definition '{instance.DefinitionId}' of instance '{nodeId}' is not available.";
            return false;
        }

        var definition = ComponentParameterSemantics.Find(component, parameter);
        if (definition is null)
        {
            var known = string.Join(", ", component.Parameters.Select(item => item.Name));
            error = $"Component '{component.Id}' has no parameter '{parameter}'. Parameters: {known}.";
            return false;
        }

        // Binding a slot that only takes a value is refused. The error lists the slots that can be
        // bound, or "none".
        if (asSource && !ComponentParameterSemantics.IsBindable(definition))
        {
            var bindable = string.Join(", ", component.Parameters.Where(ComponentParameterSemantics.IsBindable).Select(item => item.Name));
            error = $"'{definition.Name}' of component '{component.Id}' is not a binding slot; it takes a value. " +
                    $"Bindable slots: {(bindable.Length == 0 ? "none" : bindable)}.";
            return false;
        }

        document.SelectedNodeId = nodeId;
        // Parameter rows and binding rows use different key prefixes, so the same parameter name
        // can have both a value row and a binding row.
        var key = asSource ? "ComponentParameterBinding:" + definition.Name : "ComponentParameter:" + definition.Name;
        var inspected = document.InspectorProperties.FirstOrDefault(
            item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
        // A row found here takes the value as a person's edit would, and the method returns
        // without touching the maps below.
        if (inspected is not null)
        {
            inspected.Value = value;
            return true;
        }

        if (asSource)
        {
            instance.ParameterBindings[definition.Name] = value;
        }
        else if (string.Equals(value, definition.DefaultValue, StringComparison.Ordinal))
        {
            instance.Overrides.Remove(definition.Name);
        }
        else
        {
            instance.Overrides[definition.Name] = value;
        }

        // The maps were changed on the model directly, so the document is refreshed from the model
        // and marked unsaved.
        document.RefreshFromModel();
        document.IsDirty = true;
        return true;
    }

    /// <inheritdoc />
    public bool TrySetPropertyBinding(
        string screenId, string nodeId, PropertyBindingDefinition binding, out string error)
    {
        error = string.Empty;
        var document = FindDocument(screenId);
        if (document is null)
        {
            error = "Screen '" + screenId + "' is not open in Studio.";
            return false;
        }

        var node = document.Screen.Nodes.FirstOrDefault(
            item => string.Equals(item.Id, nodeId, StringComparison.Ordinal));
        if (node is null)
        {
            error = $"Node '{nodeId}' does not exist on screen '{screenId}'.";
            return false;
        }

        // Upsert replaces any existing binding for the same property rather than adding a second
        // one.
        PropertyBindingWriter.UpsertBinding(node, binding);
        document.MetaMlText = new MetaML.ScreenMetaMlSerializer().Serialize(document.Screen);
        document.IsDirty = true;
        return true;
    }

    /// <inheritdoc />
    public Task SaveAsync(CancellationToken cancellationToken = default) => _studio.SaveAndWaitAsync(cancellationToken);

    /// <summary>
    /// Delegated to the Studio's own deletion path, so an agent removing
    /// project items goes through the same checks as a person, and the
    /// project is left dirty for the host to save.
    /// </summary>
    public bool TryDeleteEntities(
        IReadOnlyList<AgentDeletion> deletions, string replacementTagId, out string error)
    {
        var items = new List<ProjectTreeItemViewModel>();
        var nodes = new List<(string ScreenId, string NodeId)>();
        foreach (var deletion in deletions)
        {
            // A node has no project-tree entry: its parent is a screen, so it
            // is passed to the delete path together with its screen id.
            if (deletion.Type == "node")
            {
                if (string.IsNullOrWhiteSpace(deletion.ScreenId))
                {
                    error = "Node '" + deletion.Id + "' needs the screen it belongs to.";
                    return false;
                }

                nodes.Add((deletion.ScreenId, deletion.Id));
                continue;
            }

            // An unsupported type fails the whole batch before anything is deleted, because all
            // deletions run together in the call below.
            var item = TreeItemFor(deletion);
            if (item is null)
            {
                error = "Deleting a '" + deletion.Type + "' is not supported.";
                return false;
            }

            items.Add(item);
        }

        return _studio.TryDeleteTreeItems(items, replacementTagId, out error, nodes);
    }

    /// <summary>
    /// Removes process links directly from their owning screens. This avoids
    /// creating tree-item wrappers for a nested object whose durable identity
    /// is its screen id plus its own id.
    /// </summary>
    public bool TryDeleteProcessConnections(IReadOnlyList<AgentDeletion> deletions, out string error)
    {
        error = string.Empty;
        var targets = new List<(DocumentViewModel Screen, ProcessConnectionDefinition Connection)>();
        foreach (var deletion in deletions)
        {
            // All connections are resolved before any is removed. A missing screen or connection
            // leaves every screen unchanged.
            var screen = string.IsNullOrEmpty(deletion.ScreenId) ? null : FindDocument(deletion.ScreenId);
            var connection = screen?.Screen.Connections.FirstOrDefault(
                item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
            if (screen is null || connection is null)
            {
                error = $"Process connection '{deletion.Id}' does not exist on screen " +
                        $"'{deletion.ScreenId ?? "?"}'.";
                return false;
            }

            targets.Add((screen, connection));
        }

        // Removals are grouped by screen, so each touched screen is regenerated once, however many
        // of its connections go.
        foreach (var group in targets.GroupBy(item => item.Screen))
        {
            foreach (var (_, connection) in group)
            {
                group.Key.Screen.Connections.Remove(connection);
            }

            Regenerate(group.Key);
        }

        return true;
    }

    /// <summary>
    /// Each item reproduces what the tree's own remove commands find selected,
    /// so the Studio's delete path sees an agent-initiated deletion exactly as
    /// if a person had made it.
    /// </summary>
    private static ProjectTreeItemViewModel TreeItemFor(AgentDeletion deletion)
    {
        return deletion.Type switch
        {
            "tag" => new ProjectTreeItemViewModel(deletion.Id, ProjectTreeItemKind.Tag, ProjectTreeItemRole.Tag, deletion.Id),
            "screen" => new ProjectTreeItemViewModel(deletion.Id, ProjectTreeItemKind.Screen, ProjectTreeItemRole.Screen, deletion.Id),
            "device" => new ProjectTreeItemViewModel(deletion.Id, ProjectTreeItemKind.Device, ProjectTreeItemRole.Device, deletion.Id),
            "connection" => new ProjectTreeItemViewModel(deletion.Id, ProjectTreeItemKind.Connection, ProjectTreeItemRole.Connection, deletion.Id),
            "component" => new ProjectTreeItemViewModel(deletion.Id, ProjectTreeItemKind.Component, ProjectTreeItemRole.Component, deletion.Id),
            "faceplate" => new ProjectTreeItemViewModel(deletion.Id, ProjectTreeItemKind.Faceplate, ProjectTreeItemRole.Faceplate, deletion.Id),
            _ => null
        };
    }

    /// <summary>
    /// Only documents that allow changes to the accepted model count as open. A screen shown
    /// read-only is treated the same as one that is closed. Ids match ordinally.
    /// </summary>
    private DocumentViewModel FindDocument(string screenId) =>
        _studio.Documents.FirstOrDefault(document =>
            document.CanModifyAcceptedModel &&
            string.Equals(document.ScreenId, screenId, StringComparison.Ordinal));
}
