/*
 * Edits the structure of the open project from the project tree and for the agent: it adds,
 * duplicates, deletes and moves screens, tags, devices, connections, menus, runtime targets and
 * library definitions. Most edits go through ChangeProject, which takes a CaptureProjectState
 * snapshot before the change, rolls back when the change returns an error string, and records that
 * snapshot as undo and a fresh one as redo. Screen additions, menu additions, duplicates and moves
 * record their own undo and redo actions instead. Deletion first gathers ids into a
 * TreeDeletionTargets, refuses when something would still use a deleted definition, then removes
 * items, re-homes folder links and rewrites tag references. A one-slot semaphore lets agent
 * operations hold the Studio one at a time between EnterStudioOperationAsync and
 * LeaveStudioOperation, which must be called in pairs.
 */
using System.Text.Json;
using System.Windows.Input;
using DrareTor.ProjectModel;
using DrareTor.ProjectSystem;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services.Agent;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// Project-tree editing (add, duplicate, delete, move to a folder) and the edit methods the agent's
/// <see cref="LiveProjectEditTarget"/> and <see cref="StudioProjectCommandService"/> call. Every change is one undo step.
/// </summary>
public sealed partial class StudioViewModel
{
    /// <summary>
    /// One slot only: EnterStudioOperationAsync takes it and LeaveStudioOperation gives it back, so
    /// a second agent operation waits until the first one has left.
    /// </summary>
    private readonly SemaphoreSlim _studioOperationGate = new(1, 1);
    /// <summary>
    /// Each command is built on first access and then cached, so bindings always receive the same
    /// command instance.
    /// </summary>
    private ICommand? _addScreenCommand;
    private ICommand? _addNavigationMenuCommand;
    private ICommand? _addTagCommand;
    private ICommand? _addDeviceCommand;
    private ICommand? _addConnectionCommand;
    private ICommand? _addComponentCommand;
    private ICommand? _duplicateTreeItemCommand;
    private ICommand? _deleteTreeItemCommand;

    public ICommand AddScreenCommand => _addScreenCommand ??= TreeCommand(AddScreen);
    public ICommand AddNavigationMenuCommand => _addNavigationMenuCommand ??= TreeCommand(AddNavigationMenu);
    public ICommand AddTagCommand => _addTagCommand ??= TreeCommand(AddTag);
    /// <summary>
    /// AddDevice does not use the clicked node, so the lambda drops the parameter.
    /// </summary>
    public ICommand AddDeviceCommand => _addDeviceCommand ??= TreeCommand(_ => AddDevice());
    public ICommand AddConnectionCommand => _addConnectionCommand ??= TreeCommand(AddConnection);
    public ICommand AddComponentCommand => _addComponentCommand ??= TreeCommand(AddComponent);
    public ICommand DuplicateTreeItemCommand => _duplicateTreeItemCommand ??= TreeCommand(DuplicateTreeItem);
    public ICommand DeleteTreeItemCommand => _deleteTreeItemCommand ??= TreeCommand(DeleteTreeItem);

    /// <summary>The selected node of the project tree, if any.</summary>
    public ProjectTreeItemViewModel? SelectedTreeItem => Flatten(ProjectTree).FirstOrDefault(item => item.IsSelected);

    /// <summary>A tree command: its parameter is the tree item (the selected one when none is given).</summary>
    private RelayCommand<ProjectTreeItemViewModel> TreeCommand(Action<ProjectTreeItemViewModel?> execute) =>
        new(item =>
        {
            // All eight tree commands pass through this check first; when the project context
            // cannot be changed, the output pane shows the XML draft conflict message if a project
            // is open and the no-project message otherwise, and the edit is not run.
            if (!CanModifyActiveProjectContext)
            {
                OutputText = IsProjectOpen ? DocumentViewModel.XmlDraftConflictMessage : "No project is open in Studio.";
                return;
            }
            try
            {
                // A command invoked without a parameter, such as from a menu, falls back to the
                // node selected in the tree, which can itself be null, so every handler has to
                // accept null.
                execute(item ?? SelectedTreeItem);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or JsonException)
            {
                // Only invalid-operation, argument and JSON exceptions are reported this way; any
                // other exception leaves the command.
                ReportOperationError(exception);
            }
        });

    // ---- add ----

    private void AddScreen(ProjectTreeItemViewModel? at)
    {
        // The new screen copies the design size of the first document; with no documents it falls
        // back to 1920 by 1080.
        var size = Documents.FirstOrDefault()?.Screen;
        // The id is unique among screen ids, for example "screen", then "screen_2"; the name only
        // counts documents, so three documents give "Screen 4" even when that name is already in
        // use.
        var screen = new ScreenDefinition(UniqueId("screen", Documents.Select(document => document.ScreenId)), "Screen " + (Documents.Count + 1),
            size?.DesignWidth ?? 1920, size?.DesignHeight ?? 1080)
        {
            // The kind follows the folder the command was run on: the popup folder gives Popup,
            // the common folder gives Common, and any other node or none gives Standard.
            Kind = at?.Role switch
            {
                ProjectTreeItemRole.PopupScreensFolder => ScreenKind.Popup,
                ProjectTreeItemRole.CommonScreensFolder => ScreenKind.Common,
                _ => ScreenKind.Standard
            },
            FolderId = FolderOf(at, ProjectFolderArea.Screens)
        };
        // AddScreenDocument records the undo step itself, so nothing is recorded here.
        AddScreenDocument(screen);
    }

    /// <summary>Adds <paramref name="screen"/> as a new document; undo removes it again.</summary>
    private DocumentViewModel AddScreenDocument(ScreenDefinition screen)
    {
        // The state holds what undo and redo need: the screen, its document created once here so
        // redo brings back the very same document object, and the common-screen id as it was
        // before the addition.
        var state = new ScreenAddition { screen = screen, studio = this, document = CreateDocument(screen), previousCommonScreenId = _workspace.Project.CommonScreenId };
        // The screen is added before the step is recorded, and the new document is opened and
        // selected so the designer shows it at once.
        state.Add();
        state.document.IsOpen = true;
        SelectedDocument = state.document;
        // Undo is Remove and redo is Add on the same state object, so repeated undo and redo keep
        // reusing one document.
        RecordProjectChange("Add screen " + screen.Name, state.Remove, state.Add);
        return state.document;
    }

    /// <summary>
    /// The clicked node is not used; a new menu always goes into the project's menu list, with an
    /// id such as "menu" or "menu_2" and a name counting the existing menus.
    /// </summary>
    private void AddNavigationMenu(ProjectTreeItemViewModel? at)
    {
        var project = _workspace.Project;
        // Besides the new menu, the state keeps the default menu id from before the addition; its
        // Add and Remove are then recorded as redo and undo.
        var state = new NavigationMenuAddition
        {
            studio = this,
            clone = new NavigationMenuDefinition(UniqueId("menu", project.NavigationMenus.Select(menu => menu.Id)), "Menu " + (project.NavigationMenus.Count + 1)),
            previousDefault = project.DefaultNavigationMenuId
        };
        state.Add();
        RecordProjectChange("Add navigation menu", state.Remove, state.Add);
    }

    private void AddTag(ProjectTreeItemViewModel? at)
    {
        var project = _workspace.Project;
        // A device node links the tag to that device; a connection node links it to that
        // connection; a device with a default channel also gives the tag that channel.
        var device = at?.Role == ProjectTreeItemRole.Device ? project.FindDevice(at.ReferenceId) : null;
        // Traced: on a connection node the device id comes from the connection itself; on a device
        // whose ConnectionId names an existing connection both ids are set; on any other node both
        // stay null and the protocol becomes Simulator.
        var connection = at?.Role == ProjectTreeItemRole.Connection ? project.FindConnection(at.ReferenceId)
            : device?.ConnectionId is { } connectionId ? project.FindConnection(connectionId) : null;
        // The unique id, such as "tag" or "tag_3", doubles as the new tag's initial name.
        var id = UniqueId("tag", project.Tags.Select(tag => tag.Id));
        var tag = new TagDefinition(id, TagDataType.Double)
        {
            Name = id,
            DeviceId = device?.Id ?? connection?.DeviceId,
            ConnectionId = connection?.Id,
            Protocol = connection?.Protocol ?? TagProtocol.Simulator,
            FolderId = FolderOf(at, ProjectFolderArea.Tags)
        };
        // AddToProject records an undo step that removes this same tag object.
        AddToProject(project.Tags, tag, "Add tag " + id);
    }

    private void AddDevice()
    {
        var project = _workspace.Project;
        // The device gets a unique id, a name numbered by the current device count and the
        // loopback address as host.
        var device = new DeviceDefinition(UniqueId("device", project.Devices.Select(item => item.Id)), "Device " + (project.Devices.Count + 1)) { Host = "127.0.0.1" };
        // Each new device gets its own Modbus TCP channel, named after the device, for example
        // "Device 2 Modbus TCP".
        var connection = new ConnectionDefinition(UniqueId("connection", project.Connections.Select(item => item.Id)), device.Name + " Modbus TCP", TagProtocol.ModbusTcp);
        device.ConnectionId = connection.Id;
        // TryAddDeviceWithConnection links both objects and records one undo step; when it
        // refuses, for example on a taken id, the reason only appears in the output pane.
        if (!TryAddDeviceWithConnection(connection, device, out var error)) OutputText = error;
    }

    /// <summary>Adds a channel (connection) to the selected device; the device's first channel becomes its default.</summary>
    private void AddConnection(ProjectTreeItemViewModel? at)
    {
        // Without a clicked device there is no template, and the channel falls back to Modbus TCP
        // on port 502.
        var project = _workspace.Project;
        var device = at?.Role == ProjectTreeItemRole.Device ? project.FindDevice(at.ReferenceId) : null;
        // The device's current default channel serves as template for the protocol and port of the
        // new one.
        var template = device?.ConnectionId is { } primary ? project.FindConnection(primary) : null;
        // Name example: device "Device 1" and two connections in the project give "Device 1 3";
        // without a device the result is "Connection 3".
        var connection = new ConnectionDefinition(UniqueId("connection", project.Connections.Select(item => item.Id)),
            (device?.Name ?? "Connection") + " " + (project.Connections.Count + 1), template?.Protocol ?? TagProtocol.ModbusTcp)
        {
            // Device id, host and unit id come from the clicked device; without one the channel is
            // unowned, on loopback and unit 1.
            DeviceId = device?.Id,
            Host = device?.Host ?? "127.0.0.1",
            UnitId = device?.UnitId ?? 1,
            Port = template?.Port ?? 502
        };
        // Going through ChangeProject puts the list addition and any change to the device's
        // default channel into one snapshot-based undo step.
        ChangeProject("Add connection " + connection.Name, () =>
        {
            project.Connections.Add(connection);
            // Only a device that has no default channel yet adopts the new one; an existing
            // default is left as it is.
            if (device is not null && string.IsNullOrWhiteSpace(device.ConnectionId)) device.ConnectionId = connection.Id;
            return null;
        }, out _);
    }

    private void AddComponent(ProjectTreeItemViewModel? at)
    {
        var project = _workspace.Project;
        // Components and faceplates share one id space, so the new id has to be free in both
        // lists.
        var id = UniqueId("component", project.Components.Select(item => item.Id).Concat(project.Faceplates.Select(item => item.Id)));
        var component = new ComponentDefinition(id, "Component " + (project.Components.Count + 1), 200, 100) { FolderId = FolderOf(at, ProjectFolderArea.Components) };
        // TryAddLibraryDefinition also refuses built-in component ids; its error only goes to the
        // output pane.
        if (!TryAddLibraryDefinition(component, out var error)) OutputText = error;
    }

    // ---- duplicate ----

    private void DuplicateTreeItem(ProjectTreeItemViewModel? item)
    {
        // With nothing selected the duplicate command does nothing.
        if (item is null) return;
        var project = _workspace.Project;
        var id = item.ReferenceId;
        // Each case finds its model object in a when-guard; if the object is missing no case
        // matches and nothing happens, and roles without a case, such as folders and connections,
        // are ignored too.
        switch (item.Role)
        {
            // The screen is copied by parsing the document's current source text, so the copy
            // shares no objects with the open original.
            case ProjectTreeItemRole.Screen when Documents.FirstOrDefault(document => document.ScreenId == id) is { } source:
                var screen = _screenSerializer.Parse(source.CaptureProjectHistorySource()).Value;
                // A source that does not parse ends the duplication without a message.
                if (screen is null) return;
                // Copy ids derive from the source id, for example "main" becomes "main_copy", or
                // "main_copy_2" when that is taken.
                screen.Id = UniqueId(id + "_copy", Documents.Select(document => document.ScreenId));
                screen.Name = source.Screen.Name + " (copy)";
                AddScreenDocument(screen);
                break;
            case ProjectTreeItemRole.Tag when project.FindTag(id) is { } tag:
                var tagCopy = CloneTag(tag, UniqueId(id + "_copy", project.Tags.Select(candidate => candidate.Id)));
                // A tag without a name is named by its new id instead of getting " (copy)"
                // appended.
                tagCopy.Name = string.IsNullOrWhiteSpace(tag.Name) ? tagCopy.Id : tag.Name + " (copy)";
                AddToProject(project.Tags, tagCopy, "Duplicate tag " + id);
                break;
            case ProjectTreeItemRole.Device when project.FindDevice(id) is { } device:
                DuplicateDevice(device);
                break;
            case ProjectTreeItemRole.RuntimeTarget when project.FindRuntimeTarget(id) is { } target:
                // Runtime targets are cloned through a JSON round trip, so only properties the
                // serializer writes and reads carry over.
                var targetCopy = Clone(target);
                targetCopy.Id = UniqueId(id + "_copy", project.RuntimeTargets.Select(candidate => candidate.Id));
                targetCopy.Name = target.Name + " (copy)";
                AddToProject(project.RuntimeTargets, targetCopy, "Duplicate runtime target " + id);
                break;
            case ProjectTreeItemRole.NavigationMenu when project.FindNavigationMenu(id) is { } menu:
                var menuCopy = Clone(menu);
                // Each menu entry is cloned on its own and appended to the copy's Items, so the
                // copy does not hold the original's entry objects.
                foreach (var entry in menu.Items) menuCopy.Items.Add(Clone(entry));
                menuCopy.Id = UniqueId(id + "_copy", project.NavigationMenus.Select(candidate => candidate.Id));
                menuCopy.Name = menu.Name + " (copy)";
                AddToProject(project.NavigationMenus, menuCopy, "Duplicate navigation menu " + id);
                break;
            case ProjectTreeItemRole.Component when project.FindComponent(id) is { } component:
                // The copy id is checked against LibraryIds, the shared id set of components and
                // faceplates.
                var componentCopy = ComponentDefinitionWriter.Copy(component, UniqueId(id + "_copy", LibraryIds()), component.Name + " (copy)");
                AddToProject(project.Components, componentCopy, "Duplicate component " + id);
                break;
            case ProjectTreeItemRole.Faceplate when project.FindFaceplate(id) is { } faceplate:
                // The cast back to FaceplateDefinition expects Copy to keep the faceplate type of
                // its input.
                var faceplateCopy = (FaceplateDefinition)ComponentDefinitionWriter.Copy(faceplate, UniqueId(id + "_copy", LibraryIds()), faceplate.Name + " (copy)");
                AddToProject(project.Faceplates, faceplateCopy, "Duplicate faceplate " + id);
                break;
        }
    }

    /// <summary>Copies a device with its channels and tags; the copied tags point at the copied channels.</summary>
    private void DuplicateDevice(DeviceDefinition device)
    {
        var project = _workspace.Project;
        // CopyDevice below overwrites Name with the source name, which is why the copy's name is
        // set once more afterwards.
        var clone = new DeviceDefinition(UniqueId(device.Id + "_copy", project.Devices.Select(item => item.Id)), device.Name + " (copy)");
        // CopyDevice also copies ConnectionId, so the clone still names the original's default
        // channel until it is remapped further down.
        CopyDevice(device, clone);
        clone.Name = device.Name + " (copy)";
        var state = new DeviceDuplication { clone = clone, deviceScope = new DeviceDuplicationScope { device = device, studioScope = new StudioScope { studio = this } } };
        // The id list grows with every copy made, so two channels copied in this loop can never
        // receive the same id.
        var connectionIds = project.Connections.Select(item => item.Id).ToList();
        // A device's channels are the connections it owns by DeviceId plus its default channel,
        // even when that channel names no device or another one.
        var channels = project.Connections.Where(connection => connection.DeviceId == device.Id || connection.Id == device.ConnectionId).ToArray();
        state.clonedConnections = channels.Select(channel =>
        {
            // Example: channel "connection_2" becomes "connection_2_copy", or
            // "connection_2_copy_2" when that id exists.
            var copy = new ConnectionDefinition(UniqueId(channel.Id + "_copy", connectionIds), channel.Name + " (copy)", channel.Protocol);
            CopyConnection(channel, copy);
            copy.Name = channel.Name + " (copy)";
            // The copy belongs to the cloned device; this overrides the DeviceId that
            // CopyConnection copied from the original.
            copy.DeviceId = clone.Id;
            connectionIds.Add(copy.Id);
            // channelMap pairs each original channel id with its copy's id, for the
            // default-channel remap below and for the tag copies.
            state.channelMap[channel.Id] = copy.Id;
            return copy;
        }).ToArray();
        // When the default channel was among the copied ones the clone points at its copy;
        // otherwise it keeps the original id set by CopyDevice.
        if (device.ConnectionId is { } primary && state.channelMap.TryGetValue(primary, out var primaryCopy)) clone.ConnectionId = primaryCopy;
        // Tag ids use the same grow-as-you-go list as the channel ids.
        var tagIds = project.Tags.Select(tag => tag.Id).ToList();
        // Only tags whose DeviceId is this device are copied; tags that reach the device only
        // through a channel are not.
        var sourceTags = project.Tags.Where(tag => tag.DeviceId == device.Id).ToArray();
        // The new ids are computed in source order, so state.tagIds lines up index for index with
        // sourceTags.
        state.tagIds = sourceTags.Select(tag =>
        {
            var newId = UniqueId(tag.Id + "_copy", tagIds);
            tagIds.Add(newId);
            return newId;
        }).ToArray();
        // CloneTagForCopy runs for every source tag only after the tag ids and channelMap are
        // filled in.
        state.clonedTags = sourceTags.Select(state.CloneTagForCopy).ToArray();
        // The copies are added once now, and the same state's Remove and Add become the recorded
        // undo and redo.
        state.Add();
        RecordProjectChange("Duplicate device " + device.Name, state.Remove, state.Add);
    }

    // ---- delete ----

    private void DeleteTreeItem(ProjectTreeItemViewModel? item)
    {
        if (item is null) return;
        // From the tree, dependents are included: deleting a device also takes its channels and
        // tags, and deleting a channel takes the tags on it.
        var targets = CollectDeletionTargets([item], withDependents: true);
        var listed = DescribeTargets(targets);
        // An empty description means nothing is targeted, for example a node whose role has no
        // deletion case, and then no dialog appears.
        if (listed.Length == 0) return;
        // The confirmation lists every id that will go, grouped by kind, including the dependents
        // gathered above.
        if (!_dialogs.Confirm("Delete", "These project items will be deleted:" + Environment.NewLine + listed)) return;
        // No replacement is passed, and tag references on screens are cleared because
        // clearTagReferences is true.
        if (!TryDeleteTargets(targets, null, [], clearTagReferences: true, out var error))
        {
            OutputText = error;
            Notify(StudioNotificationLevel.Warning, error);
        }
    }

    /// <summary>
    /// Deletes exactly the given tree items and screen nodes (the agent's DeleteEntities) as one undo step; references
    /// to deleted tags are pointed at <paramref name="replacementTagId"/> when one is given.
    /// </summary>
    public bool TryDeleteTreeItems(IReadOnlyList<ProjectTreeItemViewModel> items, string? replacementTagId, out string error,
        IReadOnlyList<(string ScreenId, string NodeId)>? nodes = null)
    {
        var project = _workspace.Project;
        // The first item whose model object cannot be found stops the call with an error; roles
        // without a case here, such as menus, runtime targets, assets and folders, pass unchecked.
        if (items.FirstOrDefault(item => item.Role switch
            {
                ProjectTreeItemRole.Screen => Documents.All(document => document.ScreenId != item.ReferenceId),
                ProjectTreeItemRole.Tag => project.FindTag(item.ReferenceId) is null,
                ProjectTreeItemRole.Device => project.FindDevice(item.ReferenceId) is null,
                ProjectTreeItemRole.Connection => project.FindConnection(item.ReferenceId) is null,
                ProjectTreeItemRole.Component => project.FindComponent(item.ReferenceId) is null,
                ProjectTreeItemRole.Faceplate => project.FindFaceplate(item.ReferenceId) is null,
                _ => false
            }) is { } missing)
        {
            error = $"{missing.Kind} '{missing.ReferenceId}' does not exist.";
            return false;
        }
        // Agent deletion is exact: no dependents are added, and tag references are rewritten only
        // when a replacement is given.
        return TryDeleteTargets(CollectDeletionTargets(items, withDependents: false), replacementTagId, nodes ?? [], clearTagReferences: false, out error);
    }

    /// <summary>
    /// Deletes <paramref name="targets"/> and screen nodes as one undo step. References to deleted tags are pointed at
    /// <paramref name="replacementTagId"/>; without one they are cleared when <paramref name="clearTagReferences"/> is set.
    /// </summary>
    private bool TryDeleteTargets(TreeDeletionTargets targets, string? replacementTagId, IReadOnlyList<(string ScreenId, string NodeId)> nodeTargets,
        bool clearTagReferences, out string error)
    {
        var project = _workspace.Project;
        // Every named node must exist on the screen of an open document before anything is
        // changed.
        foreach (var (screenId, nodeId) in nodeTargets)
        {
            if (Documents.FirstOrDefault(document => document.ScreenId == screenId)?.Screen.FindNode(nodeId) is null)
            {
                error = $"Node '{nodeId}' does not exist on screen '{screenId}'.";
                return false;
            }
        }
        // Deleting every document's screen is refused, which also guarantees that a document is
        // left for the default-screen fallback further down.
        if (targets.ScreenIds.Count > 0 && Documents.All(document => targets.ScreenIds.Contains(document.ScreenId)))
        {
            error = "The project's last screen cannot be deleted.";
            return false;
        }
        // A non-empty replacement must exist and must not be among the deleted tags; an empty
        // string counts as no replacement.
        if (replacementTagId is { Length: > 0 } && (project.FindTag(replacementTagId) is null || targets.TagIds.Contains(replacementTagId)))
        {
            error = $"Replacement tag '{replacementTagId}' does not exist or is deleted too.";
            return false;
        }
        // Instances deleted in the same step (their screen or the nodes themselves) no longer hold their definition.
        var instances = Documents.Where(document => !targets.ScreenIds.Contains(document.ScreenId))
            .SelectMany(document => document.Screen.Nodes.Where(node => !nodeTargets.Contains((document.ScreenId, node.Id)))).ToArray();
        // Only instances on surviving screens and surviving nodes count: a component instance of a
        // deleted component or faceplate, or an open-faceplate button naming a deleted faceplate,
        // blocks the whole deletion.
        var usedDefinition = instances.OfType<ComponentInstanceNode>()
            .FirstOrDefault(node => targets.ComponentIds.Contains(node.DefinitionId) || targets.FaceplateIds.Contains(node.DefinitionId))?.DefinitionId
            ?? instances.OfType<ButtonNode>().FirstOrDefault(node => node.ActionType == ButtonActionType.OpenFaceplate && targets.FaceplateIds.Contains(node.ActionTarget))?.ActionTarget;
        if (usedDefinition is not null)
        {
            error = $"'{usedDefinition}' is still placed on a screen; delete its instances first.";
            return false;
        }

        // The removals below form one ChangeProject step, so a single undo brings back lists,
        // folders, channel links, defaults and document sources together.
        return ChangeProject("Delete", () =>
        {
            var state = new DeletionFilter { targets = targets };
            foreach (var menu in project.NavigationMenus)
            {
                // Menu entries that lead to deleted screens are removed first, then whole deleted
                // menus.
                foreach (var entry in menu.Items.Where(state.IsEntryToDeletedScreen).ToArray()) menu.Items.Remove(entry);
            }
            RemoveWhere(project.NavigationMenus, state.IsDeletedNavigationMenu);
            foreach (var document in Documents.Where(state.IsDeletedScreen).ToArray()) Documents.Remove(document);
            // Documents[0] exists at this point because deleting every screen was refused above.
            if (targets.ScreenIds.Contains(project.DefaultScreenId)) project.DefaultScreenId = Documents[0].ScreenId;
            if (project.CommonScreenId is { } common && targets.ScreenIds.Contains(common)) project.CommonScreenId = null!;
            // The default menu falls back to the first remaining menu, or to an empty id when none
            // is left.
            if (targets.NavigationMenuIds.Contains(project.DefaultNavigationMenuId)) project.DefaultNavigationMenuId = project.NavigationMenus.FirstOrDefault()?.Id ?? string.Empty;
            RemoveWhere(project.Tags, state.IsDeletedTag);
            RemoveWhere(project.Connections, state.IsDeletedConnection);
            RemoveWhere(project.Devices, state.IsDeletedDevice);
            RemoveWhere(project.RuntimeTargets, state.IsDeletedRuntimeTarget);
            // A device whose default channel was deleted takes its first remaining owned channel,
            // or none.
            foreach (var device in project.Devices.Where(state.HasDeletedConnection))
            {
                device.ConnectionId = project.Connections.FirstOrDefault(connection => connection.DeviceId == device.Id)?.Id;
            }
            RemoveWhere(project.Components, state.IsDeletedComponent);
            RemoveWhere(project.Faceplates, state.IsDeletedFaceplate);
            RemoveWhere(project.Assets, state.IsDeletedAsset);
            // The deleted folders are captured before any re-homing so that Surviving can still
            // walk up through them.
            var folders = project.Folders.Where(state.IsDeletedFolder).ToArray();
            // Surviving climbs past deleted folders: an item in deleted folder B whose parent A is
            // also deleted and whose grandparent C stays ends up in C; with no surviving ancestor
            // it gets null, the area root.
            string? Surviving(string? folderId)
            {
                while (folderId is not null && folders.FirstOrDefault(folder => folder.Id == folderId) is { } deleted) folderId = deleted.ParentId;
                return folderId;
            }
            // Parent and folder links are rewritten before the folders themselves are removed.
            foreach (var folder in project.Folders) folder.ParentId = Surviving(folder.ParentId);
            foreach (var tag in project.Tags) tag.FolderId = Surviving(tag.FolderId);
            foreach (var component in project.Components.Concat(project.Faceplates)) component.FolderId = Surviving(component.FolderId);
            foreach (var asset in project.Assets) asset.FolderId = Surviving(asset.FolderId);
            foreach (var document in Documents) document.Screen.FolderId = Surviving(document.Screen.FolderId);
            RemoveWhere(project.Folders, state.IsDeletedFolder);

            // Each node here was found at the start of the method, before any change was made.
            foreach (var (screenId, nodeId) in nodeTargets)
            {
                var screen = Documents.First(document => document.ScreenId == screenId).Screen;
                screen.Nodes.Remove(screen.FindNode(nodeId)!);
            }
            // Tag references are rewritten only when tags are deleted and either clearing was
            // requested or a replacement was given.
            var replaceTags = targets.TagIds.Count > 0 && (clearTagReferences || !string.IsNullOrEmpty(replacementTagId));
            if (replaceTags) ReplaceTagReferences(targets.TagIds, replacementTagId);
            // Only documents whose references were rewritten or that lost nodes are redrawn from
            // their models.
            foreach (var document in Documents.Where(document => replaceTags || nodeTargets.Any(node => node.ScreenId == document.ScreenId)))
            {
                document.RefreshFromModel();
            }
            // Returning null tells ChangeProject that the change succeeded and should be recorded.
            return null;
        }, out error);
    }

    /// <summary>The ids the given items delete; <paramref name="withDependents"/> adds a device's channels and tags and a connection's tags.</summary>
    private TreeDeletionTargets CollectDeletionTargets(IEnumerable<ProjectTreeItemViewModel> items, bool withDependents)
    {
        var project = _workspace.Project;
        // Ids are collected in sets, so an item passed twice counts once.
        var targets = new TreeDeletionTargets();
        foreach (var item in items)
        {
            var id = item.ReferenceId;
            // The discard takes HashSet.Add's result; roles not listed add nothing.
            _ = item.Role switch
            {
                ProjectTreeItemRole.Screen => targets.ScreenIds.Add(id),
                ProjectTreeItemRole.NavigationMenu => targets.NavigationMenuIds.Add(id),
                ProjectTreeItemRole.Tag => targets.TagIds.Add(id),
                ProjectTreeItemRole.Connection => targets.ConnectionIds.Add(id),
                ProjectTreeItemRole.Device => targets.DeviceIds.Add(id),
                ProjectTreeItemRole.RuntimeTarget => targets.RuntimeTargetIds.Add(id),
                ProjectTreeItemRole.Component => targets.ComponentIds.Add(id),
                ProjectTreeItemRole.Faceplate => targets.FaceplateIds.Add(id),
                ProjectTreeItemRole.Asset => targets.AssetIds.Add(id),
                ProjectTreeItemRole.UserFolder => targets.FolderIds.Add(id),
                _ => false
            };
        }
        // The agent path stops here with exactly the items it named.
        if (!withDependents) return targets;
        foreach (var device in project.Devices.Where(device => targets.DeviceIds.Contains(device.Id)))
        {
            // IsChannelOfDevice picks the connections that go with this device; their ids and the
            // device's own tags join the targets.
            var owner = new ChannelOwner { device = device };
            targets.ConnectionIds.UnionWith(project.Connections.Where(owner.IsChannelOfDevice).Select(connection => connection.Id));
            targets.TagIds.UnionWith(project.Tags.Where(tag => tag.DeviceId == device.Id).Select(tag => tag.Id));
        }
        // Then every tag on a deleted channel: a tag with its own ConnectionId counts when that
        // connection is deleted, a tag without one counts when its device's default channel is
        // deleted.
        targets.TagIds.UnionWith(project.Tags
            .Where(tag => tag.ConnectionId is { } connectionId ? targets.ConnectionIds.Contains(connectionId)
                : project.FindDevice(tag.DeviceId ?? string.Empty)?.ConnectionId is { } deviceConnection && targets.ConnectionIds.Contains(deviceConnection))
            .Select(tag => tag.Id));
        return targets;
    }

    /// <summary>
    /// Builds the confirmation text with one line per non-empty group and at most 20 ids each; for
    /// example 23 tags show 20 ids followed by " … (+3)". With nothing targeted the result is an
    /// empty string.
    /// </summary>
    private static string DescribeTargets(TreeDeletionTargets targets) => string.Join(Environment.NewLine,
        new (string Kind, HashSet<string> Ids)[]
            {
                ("Screens", targets.ScreenIds), ("Navigation menus", targets.NavigationMenuIds), ("Devices", targets.DeviceIds),
                ("Connections", targets.ConnectionIds), ("Tags", targets.TagIds), ("Runtime targets", targets.RuntimeTargetIds),
                ("Components", targets.ComponentIds), ("Faceplates", targets.FaceplateIds), ("Assets", targets.AssetIds), ("Folders", targets.FolderIds)
            }
            .Where(group => group.Ids.Count > 0)
            .Select(group => $"{group.Kind}: {string.Join(", ", group.Ids.Take(20))}{(group.Ids.Count > 20 ? $" … (+{group.Ids.Count - 20})" : string.Empty)}"));

    /// <summary>Points every reference to one of <paramref name="tagIds"/> on the project's screens at the replacement, or clears it.</summary>
    private void ReplaceTagReferences(IReadOnlySet<string> tagIds, string? replacementTagId)
    {
        // The state holds the deleted ids and the replacement; ReplaceTagId yields the value each
        // reference gets.
        var state = new TagReferenceReplacement { tagIds = tagIds, replacementTagId = replacementTagId! };
        // Walks the top-level nodes of every open document.
        foreach (var node in Documents.SelectMany(document => document.Screen.Nodes))
        {
            // Tag-reference properties from the node property catalog are rewritten only when
            // their current value is a deleted tag.
            foreach (var descriptor in NodePropertyCatalog.Common([node]).Where(item => NodePropertyCatalog.IsTagReference(item.PropertyName)))
            {
                var value = descriptor.Read(node);
                if (tagIds.Contains(value)) descriptor.Write(node, state.ReplaceTagId(value));
            }
            // Property bindings, write-tag buttons and write-tag event indicators are passed
            // through ReplaceTagId for every value, leaving the per-value decision to it.
            foreach (var binding in node.PropertyBindings) binding.SourceTagId = state.ReplaceTagId(binding.SourceTagId);
            if (node is ButtonNode { ActionType: ButtonActionType.WriteTag } button) button.ActionTarget = state.ReplaceTagId(button.ActionTarget);
            if (node is EventIndicatorNode { ClickAction: ButtonActionType.WriteTag } indicator) indicator.ActionTarget = state.ReplaceTagId(indicator.ActionTarget);
            if (node is not ComponentInstanceNode instance) continue;
            // The filter delegate is created once and cached on the state; ToArray takes a
            // snapshot so the loop can change the dictionary.
            foreach (var pair in instance.ParameterBindings.Where(state.boundToReplacedTagFilter ??= state.IsBoundToReplacedTag).ToArray())
            {
                // Without a replacement the parameter binding is removed; with one it points at
                // the replacement tag.
                if (string.IsNullOrEmpty(replacementTagId)) instance.ParameterBindings.Remove(pair.Key);
                else instance.ParameterBindings[pair.Key] = replacementTagId;
            }
        }
    }

    // ---- move ----

    /// <summary>
    /// Moves a tag, screen, component, faceplate or asset into a user folder (or to its area's root): the project tree's
    /// drop of <paramref name="item"/> onto <paramref name="target"/>.
    /// </summary>
    public bool MoveTreeItem(ProjectTreeItemViewModel item, ProjectTreeItemViewModel target)
    {
        var project = _workspace.Project;
        // The switch pairs a getter and setter for the item's folder with its area and area-root
        // role; each when-guard also stores the found object in state for those accessors, and for
        // a screen the setter redraws the document as well.
        var state = new MovedItemFolder();
        (Func<string?> Get, Action<string?> Set, ProjectFolderArea Area, ProjectTreeItemRole Root)? access = item.Role switch
        {
            ProjectTreeItemRole.Tag when (state.tag = project.FindTag(item.ReferenceId)) is not null => (state.GetTagFolder, state.SetTagFolder, ProjectFolderArea.Tags, ProjectTreeItemRole.TagsFolder),
            ProjectTreeItemRole.Screen when (state.document = Documents.FirstOrDefault(document => document.ScreenId == item.ReferenceId)!) is not null =>
                (state.GetScreenFolder, value => { state.SetScreenFolder(value!); state.document.RefreshFromModel(); }, ProjectFolderArea.Screens, ProjectTreeItemRole.ScreensFolder),
            ProjectTreeItemRole.Component when (state.component = project.FindComponent(item.ReferenceId)) is not null => (state.GetComponentFolder, state.SetComponentFolder, ProjectFolderArea.Components, ProjectTreeItemRole.ComponentsFolder),
            ProjectTreeItemRole.Faceplate when (state.faceplate = project.FindFaceplate(item.ReferenceId)) is not null => (state.GetFaceplateFolder, state.SetFaceplateFolder, ProjectFolderArea.Faceplates, ProjectTreeItemRole.FaceplatesFolder),
            ProjectTreeItemRole.Asset when (state.asset = project.Assets.FirstOrDefault(asset => asset.Id == item.ReferenceId)!) is not null => (state.GetAssetFolder, state.SetAssetFolder, ProjectFolderArea.Assets, ProjectTreeItemRole.AssetsFolder),
            _ => null
        };
        // An unsupported role, a missing model object or an unmodifiable context returns false
        // without a change.
        if (access is not { } folder || !CanModifyActiveProjectContext) return false;
        // A drop target that is not a user folder means the item goes to its area's root.
        var folderId = target.Role == ProjectTreeItemRole.UserFolder ? target.ReferenceId : null;
        // A root drop must land on this area's root node, and a folder drop on a folder of the
        // same area; a tag dropped on a screens folder, for example, is refused.
        if (folderId is null ? target.Role != folder.Root : project.FindFolder(folderId)?.Area != folder.Area) return false;
        var before = folder.Get();
        // Dropping an item into the folder it already sits in records nothing.
        if (before == folderId) return false;
        folder.Set(folderId);
        // Undo and redo reapply the two captured folder ids rather than a project snapshot.
        RecordProjectChange("Move " + item.Name, () => folder.Set(before), () => folder.Set(folderId));
        return true;
    }

    // ---- the edits the agent tools make (LiveProjectEditTarget) ----

    public bool TryAddDevice(DeviceDefinition device, out string error)
    {
        var project = _workspace.Project;
        // Taken ids are refused before ChangeProject runs, so nothing is recorded.
        if (project.FindDevice(device.Id) is not null)
        {
            error = $"Device '{device.Id}' already exists.";
            return false;
        }
        // A default channel named by the device must already exist.
        if (!string.IsNullOrWhiteSpace(device.ConnectionId) && project.FindConnection(device.ConnectionId) is null)
        {
            error = $"Connection '{device.ConnectionId}' does not exist.";
            return false;
        }
        return ChangeProject("Add device " + device.Name, () => Add(project.Devices, device), out error);
    }

    public bool TryAddDeviceWithConnection(ConnectionDefinition connection, DeviceDefinition device, out string error)
    {
        var project = _workspace.Project;
        if (project.FindConnection(connection.Id) is not null || project.FindDevice(device.Id) is not null)
        {
            error = $"Connection '{connection.Id}' or device '{device.Id}' already exists.";
            return false;
        }
        // Both objects are linked before adding: the connection gets the device id and unit id, a
        // device host fills an empty connection host, and the device then takes the connection's
        // host so both agree.
        connection.DeviceId = device.Id;
        connection.UnitId = device.UnitId;
        if (string.IsNullOrWhiteSpace(connection.Host)) connection.Host = device.Host;
        device.Host = connection.Host;
        device.ConnectionId = connection.Id;
        // Connection and device are added in one step, so one undo removes both.
        return ChangeProject("Add device " + device.Name, () =>
        {
            project.Connections.Add(connection);
            project.Devices.Add(device);
            return null;
        }, out error);
    }

    public bool TryAddTags(IReadOnlyList<TagDefinition> tags, out string error)
    {
        var project = _workspace.Project;
        // The set starts with the project's ids, so Add returning false catches a clash with the
        // project as well as an id repeated within the new tags; the first such tag is reported.
        var ids = new HashSet<string>(project.Tags.Select(tag => tag.Id), StringComparer.Ordinal);
        if (tags.FirstOrDefault(tag => !ids.Add(tag.Id)) is { } duplicate)
        {
            error = $"Tag '{duplicate.Id}' already exists.";
            return false;
        }
        // The description reads, for example, "Add tag t1" for one tag or "Add 5 tags" for five.
        return ChangeProject(tags.Count == 1 ? "Add tag " + tags[0].Id : $"Add {tags.Count} tags", () =>
        {
            foreach (var tag in tags) project.Tags.Add(tag);
            return null;
        }, out error);
    }

    /// <summary>Replaces the tag <paramref name="originalId"/> by <paramref name="updated"/> in its list position.</summary>
    public bool TryUpdateTag(string originalId, TagDefinition updated, out string error)
    {
        var tags = _workspace.Project.Tags;
        if (_workspace.Project.FindTag(originalId) is not { } existing)
        {
            error = $"Tag '{originalId}' does not exist.";
            return false;
        }
        // Renaming to an id that is already used is refused; keeping the same id is allowed.
        if (updated.Id != originalId && _workspace.Project.FindTag(updated.Id) is not null)
        {
            error = $"Tag '{updated.Id}' already exists.";
            return false;
        }
        return ChangeProject("Edit tag " + originalId, () =>
        {
            // Replacing at the same index keeps the list order; the ChangeProject snapshot brings
            // back the old object on undo.
            tags[tags.IndexOf(existing)] = updated;
            return null;
        }, out error);
    }

    /// <summary>Applies an agent's field patch to a copy of the tag, which then takes the tag's place.</summary>
    public bool TryPatchTag(AgentTagPatch patch, out string error)
    {
        if (_workspace.Project.FindTag(patch.TagId) is not { } existing)
        {
            error = $"Tag '{patch.TagId}' does not exist.";
            return false;
        }
        // The patch goes onto a clone, so a failing patch leaves the project's tag untouched;
        // TryUpdateTag then puts the clone in place under the same id.
        var copy = CloneTag(existing, existing.Id);
        return TagPatchWriter.Apply(copy, patch, out error) && TryUpdateTag(existing.Id, copy, out error);
    }

    public bool TryAddScreen(ScreenDefinition screen, out string error)
    {
        // The duplicate check runs before the modifiable check, so a taken id is reported even
        // while the context is blocked.
        if (Documents.Any(document => document.ScreenId == screen.Id))
        {
            error = $"Screen '{screen.Id}' already exists.";
            return false;
        }
        if (!CanModifyActiveProjectContext)
        {
            error = DocumentViewModel.XmlDraftConflictMessage;
            return false;
        }
        // A round trip keeps the open document from sharing objects with the caller's definition.
        AddScreenDocument(_screenSerializer.Parse(_screenSerializer.Serialize(screen)).Value ?? screen);
        error = string.Empty;
        return true;
    }

    public bool TryAddLibraryDefinition(ComponentDefinition component, out string error)
    {
        // The id must be free across project components and faceplates and must not be a built-in
        // component id.
        if (LibraryIds().Contains(component.Id) || IndustrialComponentLibrary.IsBuiltin(component.Id))
        {
            error = $"Component '{component.Id}' already exists.";
            return false;
        }
        return ChangeProject("Add component " + component.Name, () => Add(_workspace.Project.Components, component), out error);
    }

    public bool TryAddFaceplateDefinition(FaceplateDefinition faceplate, out string error)
    {
        if (LibraryIds().Contains(faceplate.Id) || IndustrialComponentLibrary.IsBuiltin(faceplate.Id))
        {
            error = $"Faceplate '{faceplate.Id}' already exists.";
            return false;
        }
        return ChangeProject("Add faceplate " + faceplate.Name, () => Add(_workspace.Project.Faceplates, faceplate), out error);
    }

    /// <summary>Installs an edited copy of a project component or faceplate in place of <paramref name="id"/>; open screens using it are redrawn.</summary>
    public bool TryUpdateLibraryDefinition(string id, ComponentDefinition definition, out string error)
    {
        var project = _workspace.Project;
        // Validation runs inside the change: a returned message makes ChangeProject roll back the
        // snapshot and report it.
        return ChangeProject("Edit component " + id, () =>
        {
            // Faceplates are looked up first; a faceplate can only be replaced by a faceplate,
            // while a component can be replaced by any definition.
            if (project.FindFaceplate(id) is { } faceplate)
            {
                if (definition is not FaceplateDefinition replacement) return $"'{id}' is a faceplate; its edit must stay a faceplate.";
                project.Faceplates[project.Faceplates.IndexOf(faceplate)] = replacement;
            }
            else if (project.FindComponent(id) is { } component)
            {
                project.Components[project.Components.IndexOf(component)] = definition;
            }
            else
            {
                return $"Component '{id}' does not exist in this project.";
            }
            // Documents with a top-level instance of this definition are redrawn so they show the
            // edited definition.
            foreach (var document in Documents.Where(document => document.Screen.Nodes.OfType<ComponentInstanceNode>().Any(node => node.DefinitionId == id)))
            {
                document.RefreshFromModel();
            }
            return null;
        }, out error);
    }

    // ---- saving and operations for the agent (StudioProjectCommandService) ----

    /// <summary>Saves the open project; throws when it could not be saved.</summary>
    public async Task SaveAndWaitAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is only checked before the save starts; the save itself is not given the
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        // The exception message is whatever the save left in the output pane.
        if (!await SaveProjectCoreAsync(showSuccessStatus: false)) throw new InvalidOperationException(OutputText);
    }

    /// <summary>Saves the project when it is still at <paramref name="revision"/>; false when it changed meanwhile or the save failed.</summary>
    public async Task<bool> SaveForAgentAsync(long revision, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Returns false when no project is open, the revision has moved on or the project has no
        // file path yet.
        if (!IsProjectOpen || revision != _workspaceRevision || string.IsNullOrEmpty(ProjectFilePath)) return false;
        // The revision is checked again after saving, so an edit made during the save turns the
        // result false even when the save succeeded.
        return await SaveProjectCoreAsync(showSuccessStatus: false) && revision == _workspaceRevision;
    }

    /// <summary>Waits until no other Studio operation (an agent build or apply) runs, then holds the Studio for this one.</summary>
    public async Task EnterStudioOperationAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting throws before the slot is taken, so LeaveStudioOperation must
        // only follow an enter that completed.
        await _studioOperationGate.WaitAsync(cancellationToken);
        IsOperationInProgress = true;
    }

    public void LeaveStudioOperation()
    {
        IsOperationInProgress = false;
        // The flag is cleared before the slot is given back to the next waiting operation.
        _studioOperationGate.Release();
    }

    public void ReportAgentPersistenceWarning(string message)
    {
        OutputText = message;
        Notify(StudioNotificationLevel.Warning, message);
    }

    /// <summary>Adopts the project that a change-set revert restored on disk: the open model becomes that saved state.</summary>
    public void AcceptAgentRestoredWorkspace(ProjectWorkspace workspace)
    {
        // The restored workspace replaces the open model, then the recovery state is cleared and
        // the user is told.
        LoadWorkspace(workspace);
        ClearRecovery();
        OutputText = "The project was restored to its state before the agent's change set.";
        Notify(StudioNotificationLevel.Info, OutputText);
    }

    // ---- helpers ----

    /// <summary>
    /// Runs <paramref name="change"/> (null = success, else the error) on the open project as one undo step.
    /// A failed change is rolled back.
    /// </summary>
    private bool ChangeProject(string description, Func<string?> change, out string error)
    {
        // The same guard as TreeCommand, returned as an error string for the agent's callers.
        if (!CanModifyActiveProjectContext)
        {
            error = IsProjectOpen ? DocumentViewModel.XmlDraftConflictMessage : "No project is open in Studio.";
            return false;
        }
        // The snapshot taken before the change becomes the undo action.
        var undo = CaptureProjectState();
        if (change() is { } failure)
        {
            // A failing change is rolled back at once with that snapshot, so partial edits do not
            // remain.
            undo();
            error = failure;
            return false;
        }
        // A second snapshot after the change becomes the redo action.
        RecordProjectChange(description, undo, CaptureProjectState());
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// A restore step for the project as it is now: the lists of project items, the documents and their screens,
    /// the default ids, and the folder and channel links a tree edit may change.
    /// </summary>
    private Action CaptureProjectState()
    {
        var project = _workspace.Project;
        var restore = new List<Action>();
        // Keep stores the list's current items; its restore step clears and refills the list only
        // when the contents differ by SequenceEqual.
        void Keep<T>(IList<T> list)
        {
            var items = list.ToArray();
            restore.Add(() =>
            {
                if (list.SequenceEqual(items)) return;
                list.Clear();
                foreach (var item in items) list.Add(item);
            });
        }
        Keep(project.Folders);
        Keep(project.Connections);
        Keep(project.Devices);
        Keep(project.Components);
        Keep(project.Faceplates);
        Keep(project.Assets);
        Keep(project.Tags);
        Keep(project.RuntimeTargets);
        Keep(project.NavigationMenus);
        // Documents are kept too, so an undone deletion brings back the same document objects.
        Keep(Documents);
        // Menu items are kept for the menus that exist now.
        foreach (var menu in project.NavigationMenus) Keep(menu.Items);
        // Folder, tag, library, asset and device links are captured per object present now; an
        // object added later keeps its values on restore.
        foreach (var folder in project.Folders.ToArray())
        {
            var parent = folder.ParentId;
            restore.Add(() => folder.ParentId = parent);
        }
        foreach (var tag in project.Tags.ToArray())
        {
            var folderId = tag.FolderId;
            restore.Add(() => tag.FolderId = folderId);
        }
        foreach (var component in project.Components.Concat(project.Faceplates).ToArray())
        {
            var folderId = component.FolderId;
            restore.Add(() => component.FolderId = folderId);
        }
        foreach (var asset in project.Assets.ToArray())
        {
            var folderId = asset.FolderId;
            restore.Add(() => asset.FolderId = folderId);
        }
        foreach (var device in project.Devices.ToArray())
        {
            var connectionId = device.ConnectionId;
            restore.Add(() => device.ConnectionId = connectionId);
        }
        // Each document's source text is captured, and restore reapplies it only when the text has
        // changed.
        foreach (var document in Documents.ToArray())
        {
            var source = document.CaptureProjectHistorySource();
            restore.Add(() =>
            {
                if (document.CaptureProjectHistorySource() != source) document.RestoreSource(source);
            });
        }
        // The default ids and selection are restored after all lists and links, followed by
        // syncing screens to the project.
        var (defaultScreen, commonScreen, defaultMenu) = (project.DefaultScreenId, project.CommonScreenId, project.DefaultNavigationMenuId);
        var selected = SelectedDocument;
        restore.Add(() =>
        {
            (project.DefaultScreenId, project.CommonScreenId, project.DefaultNavigationMenuId) = (defaultScreen, commonScreen, defaultMenu);
            SyncScreensToProject();
            // The previous selection is kept when that document is back in Documents; otherwise
            // the first open document is selected, or none.
            SelectedDocument = selected is not null && Documents.Contains(selected) ? selected : Documents.FirstOrDefault(document => document.IsOpen);
        });
        // The returned action runs the steps in capture order: lists, then links, then documents,
        // then defaults and selection.
        return () =>
        {
            foreach (var step in restore) step();
        };
    }

    /// <summary>
    /// The item is added now; undo and redo remove and re-add this same object, without a project
    /// snapshot.
    /// </summary>
    private void AddToProject<T>(IList<T> list, T item, string description)
    {
        list.Add(item);
        RecordProjectChange(description, () => list.Remove(item), () => list.Add(item));
    }

    /// <summary>
    /// Adapter for ChangeProject that adds the item and reports success with null.
    /// </summary>
    private static string? Add<T>(IList<T> list, T item)
    {
        list.Add(item);
        return null;
    }

    /// <summary>
    /// The matches are copied first so the list is not changed while it is enumerated.
    /// </summary>
    private static void RemoveWhere<T>(IList<T> list, Func<T, bool> predicate)
    {
        foreach (var item in list.Where(predicate).ToArray()) list.Remove(item);
    }

    /// <summary>
    /// A new set is built on each call, compared ordinally.
    /// </summary>
    private HashSet<string> LibraryIds() =>
        new(_workspace.Project.Components.Select(item => item.Id).Concat(_workspace.Project.Faceplates.Select(item => item.Id)), StringComparer.Ordinal);

    /// <summary>The user folder a new item goes into: the clicked folder when it belongs to <paramref name="area"/>.</summary>
    private string? FolderOf(ProjectTreeItemViewModel? item, ProjectFolderArea area) =>
        item?.Role == ProjectTreeItemRole.UserFolder && _workspace.Project.FindFolder(item.ReferenceId)?.Area == area ? item.ReferenceId : null;

    /// <summary><paramref name="stem"/>, or stem_2, stem_3 ... whichever is not taken.</summary>
    private static string UniqueId(string stem, IEnumerable<string> existing)
    {
        // The comparison ignores case, so "Screen" blocks "screen"; for example with screen and
        // screen_2 taken the result is screen_3.
        var taken = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(stem)) return stem;
        // Suffixes start at 2, so the first copy after the bare stem is stem_2.
        var index = 2;
        while (taken.Contains($"{stem}_{index}")) index++;
        return $"{stem}_{index}";
    }

    /// <summary>A tag id the project can carry: letters, digits, '_', '-' and '.'.</summary>
    private static bool IsTagId(string? id) =>
        !string.IsNullOrWhiteSpace(id) && id.All(character => char.IsLetterOrDigit(character) || character is '_' or '-' or '.');

    /// <summary>A field-by-field copy of a plain model object (a JSON round trip over its settable properties).</summary>
    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>
    /// The clone comes from the JSON round trip and then receives the given id.
    /// </summary>
    private static TagDefinition CloneTag(TagDefinition tag, string id)
    {
        var clone = Clone(tag);
        clone.Id = id;
        return clone;
    }

    /// <summary>Copies the settings of <paramref name="source"/> onto <paramref name="target"/> (the id stays).</summary>
    private static void CopyDevice(DeviceDefinition source, DeviceDefinition target)
    {
        // Only these five settings are copied; the caller sets the target's id and later adjusts
        // its name and default channel.
        target.Name = source.Name;
        target.ConnectionId = source.ConnectionId;
        target.Host = source.Host;
        target.UnitId = source.UnitId;
        target.DefaultPollIntervalMs = source.DefaultPollIntervalMs;
    }

    /// <summary>Copies the settings of <paramref name="source"/> onto <paramref name="target"/> (the id stays).</summary>
    private static void CopyConnection(ConnectionDefinition source, ConnectionDefinition target)
    {
        // Only the listed settings are copied; the caller then replaces the name and owning
        // device.
        target.Name = source.Name;
        target.Protocol = source.Protocol;
        target.DeviceId = source.DeviceId;
        target.Host = source.Host;
        target.Port = source.Port;
        target.UnitId = source.UnitId;
        target.EndpointUrl = source.EndpointUrl;
        target.UseSecurity = source.UseSecurity;
        target.ConnectTimeoutMs = source.ConnectTimeoutMs;
        target.RequestTimeoutMs = source.RequestTimeoutMs;
        target.DefaultPollIntervalMs = source.DefaultPollIntervalMs;
        target.RetryCount = source.RetryCount;
        target.ReconnectDelayMs = source.ReconnectDelayMs;
    }
}
