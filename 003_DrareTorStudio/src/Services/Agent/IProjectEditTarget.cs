/*
 * Declares the write surface over one open MetaProject: devices and connections, tags, screens and
 * their nodes, bindings, process connections, components, faceplates, deletions and saving. Every
 * mutation is a synchronous Try method that returns a bool and hands back an error message through
 * an out string. Creating methods also return the new node id, or a list of ids, through out
 * parameters. SaveAsync is the only asynchronous member and the only one with no Try result.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

public interface IProjectEditTarget
{
    string ProjectId { get; }
    string? ProjectPath { get; }
    MetaProject Project { get; }
    IReadOnlyList<ScreenDefinition> Screens { get; }
    bool TryAddConnectionDevice(ConnectionDefinition connection, DeviceDefinition device, out string error);
    bool TryAddDevice(DeviceDefinition device, out string error);
    bool TryAddTags(IReadOnlyList<TagDefinition> tags, out string error);
    bool TryUpdateTag(string originalId, TagDefinition updated, out string error);
    bool TryPatchTag(AgentTagPatch patch, out string error);
    bool TryAddScreen(ScreenDefinition screen, out string error);
    bool TryAddComponent(ComponentDefinition component, out string error);
    /// <summary>
    /// The x and y coordinates are nullable, so a caller may leave the position open.
    /// TryInstantiateComponent takes no nulls and requires a full rectangle.
    /// </summary>
    bool TryAddNode(string screenId, string kind, double? x, double? y, out string nodeId, out string error);
    bool TrySetNodeProperty(string screenId, string nodeId, string property, string value, out string error);
    bool TryArrangeNodes(string screenId, IReadOnlyList<NodeGeometryChange> changes, out string error);
    bool TrySetPropertyBinding(string screenId, string nodeId, PropertyBindingDefinition binding, out string error);
    /// <summary>
    /// Parameter values and bindings arrive as two separate string-keyed maps, together with a
    /// context and a container id. The new node's id returns through nodeId.
    /// </summary>
    bool TryInstantiateComponent(
        string screenId, string definitionId,
        IReadOnlyDictionary<string, string> parameters, IReadOnlyDictionary<string, string> bindings,
        string context, string containerId, double x, double y, double width, double height,
        out string nodeId, out string error);

    bool TrySetComponentParameter(string screenId, string nodeId, string parameter, string value, out string error);
    bool TryBindComponentParameter(string screenId, string nodeId, string parameter, string source, out string error);
    /// <summary>
    /// Adds a typed process connection to an existing screen.
    /// </summary>
    bool TryAddProcessConnection(string screenId, ProcessConnectionDefinition connection, out string error);
    bool TrySetProcessConnectionProperty(string screenId, string connectionId, string property, string value, out string error);
    /// <summary>
    /// A single optional replacementTagId applies to the whole batch of deletions. Process
    /// connections are deleted through the separate method below.
    /// </summary>
    bool TryDeleteEntities(IReadOnlyList<AgentDeletion> deletions, string? replacementTagId, out string error);
    bool TryDeleteProcessConnections(IReadOnlyList<AgentDeletion> deletions, out string error);

    /// <summary>
    /// The component node members mirror the faceplate node members further down, keyed by
    /// componentId instead of faceplateId.
    /// </summary>
    bool TryAddComponentNode(string componentId, string kind, string definitionId, double? x, double? y, out string nodeId, out string error);
    bool TrySetComponentProperty(string componentId, string nodeId, string property, string value, out string error);
    bool TryDeleteComponentNodes(string componentId, IReadOnlyList<string> nodeIds, out string error);

    bool TryArrangeComponentNodes(string componentId, IReadOnlyList<NodeGeometryChange> changes, out string error);

    bool TryDefineComponentInterface(string componentId, ComponentInterfaceRequest request, out string error);

    /// <summary>
    /// Copies <paramref name="sourceId"/> under the new id and name.
    /// </summary>
    bool TryDuplicateComponent(string sourceId, string newId, string name, out string error);

    bool TrySetInstanceCommandMapping(string screenId, string nodeId, string command,
        ComponentCommandMappingDefinition mapping, out string error);

    /// <summary>
    /// A faceplate is added together with a componentId as well as its own definition.
    /// </summary>
    bool TryAddFaceplate(FaceplateDefinition faceplate, string componentId, out string error);
    bool TryAddFaceplateNode(string faceplateId, string kind, string definitionId, double? x, double? y, out string nodeId, out string error);
    bool TrySetFaceplateProperty(string faceplateId, string nodeId, string property, string value, out string error);
    bool TryDeleteFaceplateNodes(string faceplateId, IReadOnlyList<string> nodeIds, out string error);
    bool TryArrangeFaceplateNodes(string faceplateId, IReadOnlyList<NodeGeometryChange> changes, out string error);
    bool TryDefineFaceplateInterface(string faceplateId, ComponentInterfaceRequest request, out string error);

    /// <summary>
    /// Batch form of TryInstantiateComponent: one definition and one context for many placements,
    /// with the created ids returned as a list.
    /// </summary>
    bool TryInstantiateComponents(
        string screenId, string definitionId,
        IReadOnlyList<ComponentPlacement> placements, string context,
        out IReadOnlyList<string> nodeIds, out string error);

    Task SaveAsync(CancellationToken cancellationToken = default);
}
