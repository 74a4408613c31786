/*
 * These nested classes hold the state and the small actions behind editing operations in the
 * studio view model: duplicating tree items and devices, deleting items, moving items between
 * folders, applying a device workbook import, adding screens and navigation menus, ordering
 * palette categories and matching search text. Most of them reach the StudioViewModel either
 * directly or through a scope object such as StudioScope, and then change the workspace project's
 * collections or the Documents list. They come in pairs of actions that apply an edit and reverse
 * it: Add/Remove, Remove/Restore or ApplyAfter/ApplyBefore. Restore methods reinsert items at a
 * recorded index, clamped with Math.Min to the current count. The predicate methods are meant for
 * LINQ filters, and the Func fields hold those delegates once they are created.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using DrareTor.Agent.Contracts;
using DrareTor.MetaML;
using DrareTor.ProjectModel;
using DrareTor.ProjectSystem;
using DrareTor.Security;
using DrareTor.Studio.Infrastructure;
using Microsoft.Web.WebView2.Core;

namespace DrareTor.Studio.ViewModels;

public sealed partial class StudioViewModel : ObservableObject
{
    private sealed partial class DeviceDuplication
    {
        /// <summary>
        /// Builds the copy of one source tag for a duplicated device. The tag's new id is taken
        /// from tagIds at the same index, so index must be the tag's position in the list that
        /// tagIds was built from. The copy is moved onto the cloned device, and its connection is
        /// remapped through channelMap from source connection ids to cloned ones. For example, with
        /// channelMap {"c1" → "c9"}, a tag on "c1" ends up on "c9".
        /// </summary>
        internal TagDefinition CloneTagForCopy(TagDefinition tag, int index)
        {
            // tagIds[index] throws if index is outside the array, so tagIds must have one entry
            // for each tag being copied.
            var clonedTag = CloneTag(tag, tagIds[index]);
            // Without this the copy would still point at the source device.
            clonedTag.DeviceId = clone.Id;
            // An explicit connection id that was cloned is replaced by its clone's id. An id that
            // is not in the map falls through to the blank-id check below.
            if (tag.ConnectionId is not null && channelMap.TryGetValue(tag.ConnectionId, out var channelId))
            {
                clonedTag.ConnectionId = channelId;
            }
            else if (string.IsNullOrWhiteSpace(tag.ConnectionId) && channelMap.TryGetValue(deviceScope.device.ConnectionId ?? string.Empty, out var primaryChannelId))
            {
                // A tag with a blank ConnectionId uses its device's primary connection without
                // naming it. The copy gets the cloned primary's id written out explicitly. For
                // example, with ConnectionId "" and a source device primary of "c1" mapped to
                // "c9", the result is "c9". In any other case the connection id from CloneTag is
                // kept.
                clonedTag.ConnectionId = primaryChannelId;
            }
            return clonedTag;
        }
        /// <summary>
        /// Reverses Add in the opposite order: tags first, then the device, then the cloned
        /// connections. This way nothing is left in the project pointing at a device or connection
        /// that has already been removed.
        /// </summary>
        internal void Remove()
        {
            foreach (var clonedTag in clonedTags)
            {
                deviceScope.studioScope.studio._workspace.Project.Tags.Remove(clonedTag);
            }
            // The device goes out after its tags and before the connections that its ConnectionId
            // may name.
            deviceScope.studioScope.studio._workspace.Project.Devices.Remove(clone);
            foreach (var clonedConnection in clonedConnections)
            {
                deviceScope.studioScope.studio._workspace.Project.Connections.Remove(clonedConnection);
            }
        }
        /// <summary>
        /// Puts the duplicate back in dependency order: connections, then the device, then tags.
        /// Each Contains check skips objects that are already present, so calling Add again after a
        /// plain Add creates no duplicates.
        /// </summary>
        internal void Add()
        {
            foreach (var clonedConnection in clonedConnections)
            {
                if (!deviceScope.studioScope.studio._workspace.Project.Connections.Contains(clonedConnection))
                {
                    deviceScope.studioScope.studio._workspace.Project.Connections.Add(clonedConnection);
                }
            }
            if (!deviceScope.studioScope.studio._workspace.Project.Devices.Contains(clone))
            {
                deviceScope.studioScope.studio._workspace.Project.Devices.Add(clone);
            }
            foreach (var clonedTag in clonedTags)
            {
                if (!deviceScope.studioScope.studio._workspace.Project.Tags.Contains(clonedTag))
                {
                    deviceScope.studioScope.studio._workspace.Project.Tags.Add(clonedTag);
                }
            }
        }
    }
    /// <summary>
    /// Holds a cloned runtime target so that it can be added to the project and taken out again.
    /// </summary>
    private sealed class RuntimeTargetDuplication
    {
        public RuntimeTargetDefinition clone;
        public StudioViewModel.TreeItemDuplication duplication;
        public RuntimeTargetDuplication()
        {
        }
        internal void Remove()
        {
            // Uses the same object reference that Add inserted.
            duplication.studioScope.studio._workspace.Project.RuntimeTargets.Remove(clone);
        }
        internal void Add()
        {
            // Appends at the end of the list and does not check whether the clone is already
            // there.
            duplication.studioScope.studio._workspace.Project.RuntimeTargets.Add(clone);
        }
    }
    /// <summary>
    /// Same pattern as RuntimeTargetDuplication, applied to a single cloned tag in Project.Tags.
    /// </summary>
    private sealed class TagDuplication
    {
        public TagDefinition clone;
        public StudioViewModel.TreeItemDuplication duplication;
        public TagDuplication()
        {
        }
        internal void Remove()
        {
            duplication.studioScope.studio._workspace.Project.Tags.Remove(clone);
        }
        internal void Add()
        {
            duplication.studioScope.studio._workspace.Project.Tags.Add(clone);
        }
    }
    /// <summary>
    /// Screens are handled through the view model's Documents list of DocumentViewModel, not
    /// through a project collection. A duplicated screen is therefore added and removed as its
    /// document.
    /// </summary>
    private sealed class ScreenDuplication
    {
        public DocumentViewModel document;
        public StudioViewModel.TreeItemDuplication duplication;
        public ScreenDuplication()
        {
        }
        internal void Remove()
        {
            duplication.studioScope.studio.Documents.Remove(document);
        }
        internal void Add()
        {
            duplication.studioScope.studio.Documents.Add(document);
        }
    }
    /// <summary>
    /// Same Add/Remove pattern for a cloned navigation menu. Unlike NavigationMenuAddition, it
    /// leaves DefaultNavigationMenuId unchanged.
    /// </summary>
    private sealed class NavigationMenuDuplication
    {
        public NavigationMenuDefinition clone;
        public StudioViewModel.TreeItemDuplication duplication;
        public NavigationMenuDuplication()
        {
        }
        internal void Remove()
        {
            duplication.studioScope.studio._workspace.Project.NavigationMenus.Remove(clone);
        }
        internal void Add()
        {
            duplication.studioScope.studio._workspace.Project.NavigationMenus.Add(clone);
        }
    }
    /// <summary>
    /// Same Add/Remove pattern for a cloned component definition in Project.Components.
    /// </summary>
    private sealed class ComponentDuplication
    {
        public ComponentDefinition clone;
        public StudioViewModel.TreeItemDuplication duplication;
        public ComponentDuplication()
        {
        }
        internal void Remove()
        {
            duplication.studioScope.studio._workspace.Project.Components.Remove(clone);
        }
        internal void Add()
        {
            duplication.studioScope.studio._workspace.Project.Components.Add(clone);
        }
    }
    /// <summary>
    /// Same Add/Remove pattern for a cloned faceplate definition in Project.Faceplates.
    /// </summary>
    private sealed class FaceplateDuplication
    {
        public FaceplateDefinition clone;
        public StudioViewModel.TreeItemDuplication duplication;
        public FaceplateDuplication()
        {
        }
        internal void Remove()
        {
            duplication.studioScope.studio._workspace.Project.Faceplates.Remove(clone);
        }
        internal void Add()
        {
            duplication.studioScope.studio._workspace.Project.Faceplates.Add(clone);
        }
    }
    /// <summary>
    /// Ties a deletion to the studio and to the tree item being deleted. The item's ReferenceId is
    /// the id that screens and assets are compared against.
    /// </summary>
    private sealed class TreeItemDeletion
    {
        public StudioViewModel studio;
        public ProjectTreeItemViewModel item;
        public TreeItemDeletion()
        {
        }
        /// <summary>
        /// Records where the connection sits before it is removed. DeviceDeletion.Restore uses this
        /// index later to put the channel back in the same place.
        /// </summary>
        internal (ConnectionDefinition Connection, int Index) PairWithIndex(ConnectionDefinition connection)
        {
            return (connection, studio._workspace.Project.Connections.IndexOf(connection));
        }
        internal bool ShowsItemScreen(DocumentViewModel document)
        {
            // Matches the document whose ScreenId equals the tree item's ReferenceId.
            return document.ScreenId == item.ReferenceId;
        }
        internal bool IsItemAsset(ProjectAssetDefinition candidate)
        {
            return candidate.Id == item.ReferenceId;
        }
    }
    /// <summary>
    /// Holds whatever is being deleted. Each field is filled only for the matching kind of item,
    /// and the companion deletion classes read the fields that apply to them.
    /// </summary>
    private sealed class DeletedItem
    {
        public ConnectionDefinition connection;
        public DeviceDefinition device;
        public RuntimeTargetDefinition runtimeTarget;
        public ProjectFolderDefinition folder;
        public TagDefinition tag;
        public DocumentViewModel document;
        public ComponentDefinition component;
        public FaceplateDefinition faceplate;
        public ProjectAssetDefinition asset;
        public StudioViewModel.TreeItemDeletion deletion;
        public DeletedItem()
        {
        }
        /// <summary>
        /// A tag belongs to the connection in one of two ways. It may name the connection
        /// explicitly (an ordinal comparison), or it may have a blank ConnectionId while its
        /// device's primary connection is this one. For example, a tag with ConnectionId "" on a
        /// device whose ConnectionId is "c1" counts as a tag of connection "c1". When DeviceId is
        /// null, "" is looked up instead, and when no device is found the comparison is made
        /// against null.
        /// </summary>
        internal bool IsTagOfConnection(TagDefinition tag)
        {
            return string.Equals(tag.ConnectionId, connection.Id, StringComparison.Ordinal)
                                    || (string.IsNullOrWhiteSpace(tag.ConnectionId)
                                        && deletion.studio._workspace.Project.FindDevice(tag.DeviceId ?? string.Empty)?.ConnectionId == connection.Id);
        }
        /// <summary>
        /// Only devices whose primary ConnectionId is this connection match. Channels that merely
        /// name the device through their own DeviceId do not.
        /// </summary>
        internal bool IsDeviceOfConnection(DeviceDefinition device)
        {
            return device.ConnectionId == connection.Id;
        }
        internal bool IsTagOfDevice(TagDefinition tag)
        {
            return tag.DeviceId == device.Id;
        }
        internal bool IsConnectionOfDevice(ConnectionDefinition connection)
        {
            // Covers both ways a connection relates to a device: a channel owned by it through
            // DeviceId, or the connection that the device names as its primary.
            return connection.DeviceId == device.Id || connection.Id == device.ConnectionId;
        }
        internal void RemoveRuntimeTarget()
        {
            deletion.studio._workspace.Project.RuntimeTargets.Remove(runtimeTarget);
        }
        /// <summary>
        /// Matches direct children only. Deeper descendants keep their own parent, so deleting a
        /// folder touches one level.
        /// </summary>
        internal bool IsChildFolder(ProjectFolderDefinition candidate)
        {
            return candidate.ParentId == folder.Id;
        }
        internal bool IsTagInFolder(TagDefinition candidate)
        {
            return candidate.FolderId == folder.Id;
        }
        internal bool IsScreenInFolder(DocumentViewModel candidate)
        {
            // A screen's folder is read through the document's Screen, because screens are held as
            // documents.
            return candidate.Screen.FolderId == folder.Id;
        }
        internal bool IsComponentInFolder(ComponentDefinition candidate)
        {
            return candidate.FolderId == folder.Id;
        }
        internal bool IsFaceplateInFolder(FaceplateDefinition candidate)
        {
            return candidate.FolderId == folder.Id;
        }
        internal bool IsAssetInFolder(ProjectAssetDefinition candidate)
        {
            return candidate.FolderId == folder.Id;
        }
        internal void RemoveTag()
        {
            deletion.studio._workspace.Project.Tags.Remove(tag);
        }
        /// <summary>
        /// Finds component instances that use the deleted component definition.
        /// </summary>
        internal bool IsInstanceOfComponent(ComponentInstanceNode candidate)
        {
            return candidate.DefinitionId == component.Id;
        }
        internal void RemoveComponent()
        {
            deletion.studio._workspace.Project.Components.Remove(component);
        }
        /// <summary>
        /// Finds component instances that use the deleted faceplate definition.
        /// </summary>
        internal bool IsInstanceOfFaceplate(ComponentInstanceNode candidate)
        {
            return candidate.DefinitionId == faceplate.Id;
        }
        /// <summary>
        /// A button refers to a faceplate only when its action is OpenFaceplate and its target is
        /// the faceplate's id. Other action types with the same target string do not match.
        /// </summary>
        internal bool OpensFaceplate(ButtonNode candidate)
        {
            return candidate.ActionType == ButtonActionType.OpenFaceplate
                                    && candidate.ActionTarget == faceplate.Id;
        }
        internal void RemoveFaceplate()
        {
            deletion.studio._workspace.Project.Faceplates.Remove(faceplate);
        }
        internal void RemoveAsset()
        {
            deletion.studio._workspace.Project.Assets.Remove(asset);
        }
    }
    private sealed class AssetDeletion
    {
        /// <summary>
        /// Position of the asset in Project.Assets when it was deleted.
        /// </summary>
        public int index;
        public StudioViewModel.DeletedItem deleted;
        public AssetDeletion()
        {
        }
        /// <summary>
        /// Puts the asset back at its old index, clamped so that it is appended if the list has
        /// since shrunk. For example, with index 5 and 3 assets left, it is inserted at 3.
        /// </summary>
        internal void Restore()
        {
            deleted.deletion.studio._workspace.Project.Assets.Insert(
                                                    Math.Min(index, deleted.deletion.studio._workspace.Project.Assets.Count),
                                                    deleted.asset);
        }
    }
    /// <summary>
    /// State for deleting one connection. owner is the device the channel belongs to (possibly
    /// null). previousDefault and nextDefault are that device's primary ConnectionId before and
    /// after the deletion.
    /// </summary>
    private sealed class ConnectionDeletion
    {
        public DeviceDefinition owner;
        public string nextDefault;
        public int index;
        public string previousDefault;
        public StudioViewModel.DeletedItem deleted;
        public ConnectionDeletion()
        {
        }
        /// <summary>
        /// Selects the owner's other channels, which are the candidates that can take over as its
        /// primary connection.
        /// </summary>
        internal bool IsOtherChannelOfOwner(ConnectionDefinition candidate)
        {
            return candidate.Id != deleted.connection.Id
                                        && candidate.DeviceId == owner.Id;
        }
        internal void Remove()
        {
            deleted.deletion.studio._workspace.Project.Connections.Remove(deleted.connection);
            // The owner is changed only if the deleted connection was its primary. A device that
            // named another channel keeps its primary. The null-conditional operator skips this
            // when there is no owner.
            if (owner?.ConnectionId == deleted.connection.Id)
            {
                owner.ConnectionId = nextDefault;
            }
        }
        /// <summary>
        /// Reinserts the connection at its clamped old index. The owner's ConnectionId is then set
        /// back to previousDefault, or to "" when that is null, whether or not Remove changed it.
        /// </summary>
        internal void Restore()
        {
            deleted.deletion.studio._workspace.Project.Connections.Insert(
                                                    Math.Min(index, deleted.deletion.studio._workspace.Project.Connections.Count),
                                                    deleted.connection);
            if (owner is not null)
            {
                owner.ConnectionId = previousDefault ?? string.Empty;
            }
        }
    }
    private sealed class DeviceDeletion
    {
        /// <summary>
        /// Each channel of the device paired with its index in Connections before removal, as
        /// recorded by PairWithIndex.
        /// </summary>
        public (ConnectionDefinition Connection, int Index)[] channels;
        public int index;
        public StudioViewModel.DeletedItem deleted;
        public DeviceDeletion()
        {
        }
        /// <summary>
        /// Removes the device's channels before the device itself.
        /// </summary>
        internal void Remove()
        {
            foreach (var channel in channels)
            {
                deleted.deletion.studio._workspace.Project.Connections.Remove(channel.Connection);
            }
            deleted.deletion.studio._workspace.Project.Devices.Remove(deleted.device);
        }
        /// <summary>
        /// Restores the device first and then its channels.
        /// </summary>
        internal void Restore()
        {
            deleted.deletion.studio._workspace.Project.Devices.Insert(
                                                    Math.Min(index, deleted.deletion.studio._workspace.Project.Devices.Count),
                                                    deleted.device);
            // The channels must be inserted in ascending order of original index. Each insert
            // shifts everything after it, so lower positions have to be filled first. For example,
            // channels that were at 2 and 4 come back at 2 and then at 4. Inserting at 4 first
            // would leave the first channel at 5 once the one at 2 is inserted.
            foreach (var channel in channels.OrderBy(item => item.Index))
            {
                deleted.deletion.studio._workspace.Project.Connections.Insert(
                                                        Math.Min(channel.Index, deleted.deletion.studio._workspace.Project.Connections.Count),
                                                        channel.Connection);
            }
        }
    }
    /// <summary>
    /// Only the restoring half lives here. Removal goes through DeletedItem.RemoveRuntimeTarget.
    /// </summary>
    private sealed class RuntimeTargetDeletion
    {
        public int index;
        public StudioViewModel.DeletedItem deleted;
        public RuntimeTargetDeletion()
        {
        }
        internal void Restore()
        {
            deleted.deletion.studio._workspace.Project.RuntimeTargets.Insert(
                                                    Math.Min(index, deleted.deletion.studio._workspace.Project.RuntimeTargets.Count),
                                                    deleted.runtimeTarget);
        }
    }
    /// <summary>
    /// Deleting a folder does not delete its contents. Its direct child folders, tags, screens,
    /// components, faceplates and assets move up to the folder's own parent. The arrays capture
    /// exactly which items were moved, so Restore can move the same items back.
    /// </summary>
    private sealed class FolderDeletion
    {
        public ProjectFolderDefinition[] childFolders;
        public TagDefinition[] tagItems;
        public DocumentViewModel[] screens;
        public ComponentDefinition[] components;
        public FaceplateDefinition[] faceplates;
        public ProjectAssetDefinition[] assets;
        public StudioViewModel.DeletedItem deleted;
        public FolderDeletion()
        {
        }
        /// <summary>
        /// Every captured item is given the deleted folder's ParentId, null included, before the
        /// folder itself leaves Project.Folders.
        /// </summary>
        internal void Remove()
        {
            foreach (var child in childFolders)
            {
                child.ParentId = deleted.folder.ParentId;
            }
            foreach (var tag in tagItems)
            {
                tag.FolderId = deleted.folder.ParentId;
            }
            foreach (var screen in screens)
            {
                screen.Screen.FolderId = deleted.folder.ParentId;
            }
            foreach (var component in components)
            {
                component.FolderId = deleted.folder.ParentId;
            }
            foreach (var faceplate in faceplates)
            {
                faceplate.FolderId = deleted.folder.ParentId;
            }
            foreach (var asset in assets)
            {
                asset.FolderId = deleted.folder.ParentId;
            }
            deleted.deletion.studio._workspace.Project.Folders.Remove(deleted.folder);
        }
        /// <summary>
        /// The folder is appended with Add rather than reinserted at its old position. It is added
        /// before the items are pointed back at its Id, so they never reference a folder that is
        /// missing.
        /// </summary>
        internal void Restore()
        {
            deleted.deletion.studio._workspace.Project.Folders.Add(deleted.folder);
            foreach (var child in childFolders)
            {
                child.ParentId = deleted.folder.Id;
            }
            foreach (var tag in tagItems)
            {
                tag.FolderId = deleted.folder.Id;
            }
            foreach (var screen in screens)
            {
                screen.Screen.FolderId = deleted.folder.Id;
            }
            foreach (var component in components)
            {
                component.FolderId = deleted.folder.Id;
            }
            foreach (var faceplate in faceplates)
            {
                faceplate.FolderId = deleted.folder.Id;
            }
            foreach (var asset in assets)
            {
                asset.FolderId = deleted.folder.Id;
            }
        }
    }
    private sealed class TagDeletion
    {
        /// <summary>
        /// Position of the tag in Project.Tags when it was deleted. Restore clamps it to the
        /// current count.
        /// </summary>
        public int index;
        public StudioViewModel.DeletedItem deleted;
        public TagDeletion()
        {
        }
        internal void Restore()
        {
            deleted.deletion.studio._workspace.Project.Tags.Insert(
                                                                Math.Min(index, deleted.deletion.studio._workspace.Project.Tags.Count),
                                                                deleted.tag);
        }
    }
    private sealed class ScreenDeletion
    {
        /// <summary>
        /// Whether the deleted screen was the project's DefaultScreenId.
        /// </summary>
        public bool wasDefault;
        public int index;
        public StudioViewModel.DeletedItem deleted;
        public ScreenDeletion()
        {
        }
        /// <summary>
        /// Removes the screen's document. If it was the default screen, the first remaining
        /// document becomes the default, so at least one document must be left in that case.
        /// Selection then moves to the first document, or to null when there are none.
        /// </summary>
        internal void Remove()
        {
            deleted.deletion.studio.Documents.Remove(deleted.document);
            if (wasDefault)
            {
                deleted.deletion.studio._workspace.Project.DefaultScreenId = deleted.deletion.studio.Documents[ 0 ].ScreenId;
            }
            deleted.deletion.studio.SelectedDocument = deleted.deletion.studio.Documents.FirstOrDefault();
        }
        /// <summary>
        /// Reinserts the document at its clamped old index, gives the default back to it if it had
        /// been the default, and selects it.
        /// </summary>
        internal void Restore()
        {
            deleted.deletion.studio.Documents.Insert(
                                                            Math.Min(index, deleted.deletion.studio.Documents.Count),
                                                            deleted.document);
            if (wasDefault)
            {
                deleted.deletion.studio._workspace.Project.DefaultScreenId = deleted.document.ScreenId;
            }
            deleted.deletion.studio.SelectedDocument = deleted.document;
        }
    }
    private sealed class ComponentDeletion
    {
        /// <summary>
        /// Position in Project.Components at deletion, clamped to the current count in Restore.
        /// </summary>
        public int index;
        public StudioViewModel.DeletedItem deleted;
        public ComponentDeletion()
        {
        }
        internal void Restore()
        {
            deleted.deletion.studio._workspace.Project.Components.Insert(
                                                                Math.Min(index, deleted.deletion.studio._workspace.Project.Components.Count),
                                                                deleted.component);
        }
    }
    private sealed class FaceplateDeletion
    {
        /// <summary>
        /// Position in Project.Faceplates at deletion, clamped to the current count in Restore.
        /// </summary>
        public int index;
        public StudioViewModel.DeletedItem deleted;
        public FaceplateDeletion()
        {
        }
        internal void Restore()
        {
            deleted.deletion.studio._workspace.Project.Faceplates.Insert(
                                                                Math.Min(index, deleted.deletion.studio._workspace.Project.Faceplates.Count),
                                                                deleted.faceplate);
        }
    }
    /// <summary>
    /// Answers whether project items belong to a multi-item deletion by checking their ids against
    /// the sets in targets. The Func fields hold delegates of these methods so that they can be
    /// reused as LINQ predicates.
    /// </summary>
    private sealed class DeletionFilter
    {
        public TreeDeletionTargets targets;
        public Func<NavigationItemDefinition, bool> entryToDeletedScreenFilter;
        public Func<NavigationMenuDefinition, bool> deletedNavigationMenuFilter;
        public Func<DocumentViewModel, bool> deletedScreenFilter;
        public Func<TagDefinition, bool> deletedTagFilter;
        public Func<ConnectionDefinition, bool> deletedConnectionFilter;
        public Func<DeviceDefinition, bool> deletedDeviceFilter;
        public Func<RuntimeTargetDefinition, bool> deletedRuntimeTargetFilter;
        public Func<DeviceDefinition, bool> deviceOfDeletedConnectionFilter;
        public Func<ComponentDefinition, bool> deletedComponentFilter;
        public Func<FaceplateDefinition, bool> deletedFaceplateFilter;
        public Func<ProjectAssetDefinition, bool> deletedAssetFilter;
        public Func<ProjectFolderDefinition, bool> deletedFolderFilter;
        public DeletionFilter()
        {
        }
        /// <summary>
        /// The "is ... or ..." pattern binds more tightly than &amp;&amp;. A navigation entry
        /// therefore matches only if it is a Screen or Popup entry and its Target is a screen being
        /// deleted. Entries of other kinds never match, even when their Target equals a deleted
        /// screen id.
        /// </summary>
        internal bool IsEntryToDeletedScreen(NavigationItemDefinition item)
        {
            return item.Kind is NavigationItemKind.Screen or NavigationItemKind.Popup
                                        && targets.ScreenIds.Contains(item.Target);
        }
        internal bool IsDeletedNavigationMenu(NavigationMenuDefinition item)
        {
            return targets.NavigationMenuIds.Contains(item.Id);
        }
        internal bool IsDeletedScreen(DocumentViewModel document)
        {
            return targets.ScreenIds.Contains(document.ScreenId);
        }
        internal bool IsDeletedTag(TagDefinition item)
        {
            return targets.TagIds.Contains(item.Id);
        }
        internal bool IsDeletedConnection(ConnectionDefinition item)
        {
            return targets.ConnectionIds.Contains(item.Id);
        }
        internal bool IsDeletedDevice(DeviceDefinition item)
        {
            return targets.DeviceIds.Contains(item.Id);
        }
        internal bool IsDeletedRuntimeTarget(RuntimeTargetDefinition item)
        {
            return targets.RuntimeTargetIds.Contains(item.Id);
        }
        /// <summary>
        /// Matches devices whose primary connection is among the deleted connections, so that their
        /// ConnectionId can be dealt with.
        /// </summary>
        internal bool HasDeletedConnection(DeviceDefinition device)
        {
            return targets.ConnectionIds.Contains(device.ConnectionId);
        }
        internal bool IsDeletedComponent(ComponentDefinition item)
        {
            return targets.ComponentIds.Contains(item.Id);
        }
        internal bool IsDeletedFaceplate(FaceplateDefinition item)
        {
            return targets.FaceplateIds.Contains(item.Id);
        }
        internal bool IsDeletedAsset(ProjectAssetDefinition item)
        {
            return targets.AssetIds.Contains(item.Id);
        }
        internal bool IsDeletedFolder(ProjectFolderDefinition item)
        {
            return targets.FolderIds.Contains(item.Id);
        }
    }

    private sealed class ChannelOwner
    {
        /// <summary>
        /// The device whose channels are being looked for.
        /// </summary>
        public DeviceDefinition device;
        internal bool IsChannelOfDevice(ConnectionDefinition connection)
        {
            return connection.DeviceId == device.Id;
        }
    }

    /// <summary>
    /// Redirects references from a set of tag ids to one replacement tag id. The two Func fields
    /// hold the pair predicates as delegates.
    /// </summary>
    private sealed class TagReferenceReplacement
    {
        public IReadOnlySet<string> tagIds;
        public string replacementTagId;
        public Func<KeyValuePair<string, string>, bool> boundToReplacedTagFilter;
        public Func<KeyValuePair<string, string>, bool> bindingToReplacedTagFilter;
        public TagReferenceReplacement()
        {
        }
        /// <summary>
        /// For example, with tagIds {"t1"} and replacement "t2": "t1" becomes "t2" and "t3" stays
        /// "t3". A null value becomes "", and a replaced id becomes "" when replacementTagId is
        /// null.
        /// </summary>
        internal string ReplaceTagId(string value)
        {
            return value is not null && tagIds.Contains(value)
                                    ? replacementTagId ?? string.Empty
                                    : value ?? string.Empty;
        }
        /// <summary>
        /// Tests the pair's Value, not its Key, against the replaced ids.
        /// </summary>
        internal bool IsBoundToReplacedTag(KeyValuePair<string, string> pair)
        {
            return tagIds.Contains(pair.Value);
        }
        internal bool IsBindingToReplacedTag(KeyValuePair<string, string> pair)
        {
            return tagIds.Contains(pair.Value);
        }
    }
    /// <summary>
    /// Gives folder moves a get/set pair for each kind of item, so that a move can read the old
    /// FolderId and write the new one in the same way for every kind. Only the field for the kind
    /// being moved is set, and calling a pair for another kind would use a null reference.
    /// </summary>
    private sealed class MovedItemFolder
    {
        public TagDefinition tag;
        public DocumentViewModel document;
        public ComponentDefinition component;
        public FaceplateDefinition faceplate;
        public ProjectAssetDefinition asset;
        public MovedItemFolder()
        {
        }
        internal string GetTagFolder()
        {
            return tag.FolderId;
        }
        internal void SetTagFolder(string value)
        {
            tag.FolderId = value;
        }
        internal string GetScreenFolder()
        {
            // A screen's folder lives on the document's Screen, not on the document.
            return document.Screen.FolderId;
        }
        internal void SetScreenFolder(string value)
        {
            document.Screen.FolderId = value;
        }
        internal string GetComponentFolder()
        {
            return component.FolderId;
        }
        internal void SetComponentFolder(string value)
        {
            component.FolderId = value;
        }
        internal string GetFaceplateFolder()
        {
            return faceplate.FolderId;
        }
        internal void SetFaceplateFolder(string value)
        {
            faceplate.FolderId = value;
        }
        internal string GetAssetFolder()
        {
            return asset.FolderId;
        }
        internal void SetAssetFolder(string value)
        {
            asset.FolderId = value;
        }
    }

    /// <summary>
    /// Switches one device between the state before a workbook import and the state after it. The
    /// before and after fields hold snapshots of the device's tags, the device and its connection,
    /// and ApplyBefore and ApplyAfter write one of those snapshots into the live project.
    /// additionalFolders are the folders that only the after-state needs.
    /// </summary>
    private sealed class DeviceWorkbookImport
    {
        public string deviceId;
        /// <summary>
        /// Ids that IsInvalidOrOutsideTag treats as not available to this device's tags.
        /// </summary>
        public HashSet<string> outsideIds;
        public IReadOnlyList<ProjectFolderDefinition> additionalFolders;
        public StudioViewModel studio;
        public DeviceDefinition device;
        public ConnectionDefinition connection;
        public TagDefinition[] beforeTags;
        public DeviceDefinition beforeDevice;
        public ConnectionDefinition beforeConnection;
        public TagDefinition[] afterTags;
        public DeviceDefinition afterDevice;
        public ConnectionDefinition afterConnection;
        public Func<TagDefinition, bool> replacedTagFilter;
        public Func<ConnectionDefinition, bool> deviceEndpointFilter;
        public DeviceWorkbookImport()
        {
        }
        internal bool IsOtherDeviceTag(TagDefinition tag)
        {
            // Uses an ordinal comparison. The result is the same as IsNotDeviceTag, including when
            // DeviceId is null.
            return !string.Equals(tag.DeviceId, deviceId, StringComparison.Ordinal);
        }
        internal bool IsDeviceTag(TagDefinition tag)
        {
            return tag.DeviceId == deviceId;
        }
        internal bool IsNotDeviceTag(TagDefinition tag)
        {
            return tag.DeviceId != deviceId;
        }
        /// <summary>
        /// A tag counts here if IsTagId rejects its Id or if the Id is in outsideIds.
        /// </summary>
        internal bool IsInvalidOrOutsideTag(TagDefinition tag)
        {
            return !IsTagId(tag.Id) || outsideIds.Contains(tag.Id);
        }
        internal bool HasInvalidOrOutsideId(TagDefinition tag)
        {
            return !IsTagId(tag.Id) || outsideIds.Contains(tag.Id);
        }
        /// <summary>
        /// The order matters. Folders are settled first, then the device's tags are replaced, then
        /// the device and connection fields are copied from the given state, and only then do
        /// endpoints take the device's Host. The endpoints must come last because they read
        /// device.Host after the copy.
        /// </summary>
        internal void ApplyState(IReadOnlyList<TagDefinition> tags, DeviceDefinition deviceState,
                        ConnectionDefinition connectionState, bool includeAdditionalFolders)
        {
            foreach (var folder in additionalFolders)
            {
                // The after-state adds each extra folder if it is missing, so reapplying it adds
                // nothing twice. The before-state removes them.
                if (includeAdditionalFolders)
                {
                    if (studio._workspace.Project.FindFolder(folder.Id) is null)
                    {
                        studio._workspace.Project.Folders.Add(folder);
                    }
                }
                else
                {
                    studio._workspace.Project.Folders.Remove(folder);
                }
            }
            // Every tag currently on deviceId is removed, not only the tags in a snapshot. ToArray
            // takes a copy first, because removing from Project.Tags while enumerating it would
            // break the enumeration. ??= creates the predicate delegate on first use and keeps it.
            foreach (var tag in studio._workspace.Project.Tags.Where(replacedTagFilter ??= IsReplacedDeviceTag).ToArray())
            {
                studio._workspace.Project.Tags.Remove(tag);
            }
            // Adds the result of CloneTag with each tag's own Id, not the snapshot instances
            // themselves. The shared static cloneKeepingId delegate is created on first use.
            foreach (var tag in tags.Select(TagCloner.cloneKeepingId ??= TagCloner.instance.CloneKeepingId))
            {
                studio._workspace.Project.Tags.Add(tag);
            }
            // CopyDevice receives the state and the live device object, which stays the same
            // instance throughout.
            CopyDevice(deviceState, device);
            // The connection is copied only when the import has a live connection and a state for
            // it. Otherwise it is left unchanged.
            if (connection is not null && connectionState is not null)
            {
                CopyConnection(connectionState, connection);
            }
            // Each connection owned by the device, or named as its primary, is pointed at the
            // device's current Host. Nothing is added to or removed from Connections here, so the
            // filter runs directly over the live collection.
            foreach (var endpoint in studio._workspace.Project.Connections.Where(deviceEndpointFilter ??= IsDeviceEndpoint))
            {
                endpoint.Host = device.Host;

                // OPC UA connections also carry the host inside EndpointUrl. A URL that does not
                // parse as absolute is left unchanged.
                if (endpoint.Protocol == TagProtocol.OpcUa
                    && Uri.TryCreate(endpoint.EndpointUrl, UriKind.Absolute, out var endpointUri))
                {
                    var endpointBuilder = new UriBuilder(endpointUri)
                    {
                        Host = device.Host
                    };
                    // A trailing slash on the rebuilt URI is trimmed.
                    endpoint.EndpointUrl = endpointBuilder.Uri.ToString().TrimEnd('/');
                }
            }
        }
        /// <summary>
        /// Default predicate for the tag removal in ApplyState. It matches every tag on the
        /// imported device.
        /// </summary>
        internal bool IsReplacedDeviceTag(TagDefinition tag)
        {
            return tag.DeviceId == deviceId;
        }
        internal bool IsDeviceEndpoint(ConnectionDefinition candidate)
        {
            // Same rule as DeletedItem.IsConnectionOfDevice: a channel owned by the device, or the
            // connection the device names as its primary.
            return candidate.DeviceId == device.Id || candidate.Id == device.ConnectionId;
        }
        internal void ApplyBefore()
        {
            // Takes out the extra folders that the after-state added.
            ApplyState(beforeTags, beforeDevice, beforeConnection, false);
        }
        internal void ApplyAfter()
        {
            ApplyState(afterTags, afterDevice, afterConnection, true);
        }
    }
    /// <summary>
    /// Adds a new screen's document and can take it back out. previousCommonScreenId keeps the
    /// project's CommonScreenId from before the addition, so that Remove can restore it.
    /// </summary>
    private sealed class ScreenAddition
    {
        public ScreenDefinition screen;
        public StudioViewModel studio;
        public DocumentViewModel document;
        public string previousCommonScreenId;
        public ScreenAddition()
        {
        }
        /// <summary>
        /// Matches documents for this screen by an ordinal comparison of ids.
        /// </summary>
        internal bool ShowsScreen(DocumentViewModel item)
        {
            return string.Equals(item.ScreenId, screen.Id, StringComparison.Ordinal);
        }
        /// <summary>
        /// Does nothing to Documents if the document is already there. A Common-kind screen becomes
        /// the project's common screen only when none is set yet.
        /// </summary>
        internal void Add()
        {
            if (!studio.Documents.Contains(document))
            {
                studio.Documents.Add(document);
            }
            if (screen.Kind == ScreenKind.Common && string.IsNullOrWhiteSpace(studio._workspace.Project.CommonScreenId))
            {
                studio._workspace.Project.CommonScreenId = screen.Id;
            }
        }
        /// <summary>
        /// CommonScreenId is reset only if it still names this screen, so a common screen chosen
        /// later is kept. Selection moves to the first document, or to null, only when the removed
        /// document was the selected one.
        /// </summary>
        internal void Remove()
        {
            studio.Documents.Remove(document);
            if (string.Equals(studio._workspace.Project.CommonScreenId, screen.Id, StringComparison.Ordinal))
            {
                studio._workspace.Project.CommonScreenId = previousCommonScreenId;
            }
            if (studio.SelectedDocument == document)
            {
                studio.SelectedDocument = studio.Documents.FirstOrDefault();
            }
        }
    }
    /// <summary>
    /// Adds a new navigation menu. The menu becomes the default when the project has no default
    /// menu.
    /// </summary>
    private sealed class NavigationMenuAddition
    {
        public StudioViewModel studio;
        public NavigationMenuDefinition clone;
        public string previousDefault;
        public NavigationMenuAddition()
        {
        }
        internal void Add()
        {
            if (!studio._workspace.Project.NavigationMenus.Contains(clone))
            {
                studio._workspace.Project.NavigationMenus.Add(clone);
            }
            // A blank default (null, empty or whitespace) is taken over by the added menu. An
            // existing default is kept.
            if (string.IsNullOrWhiteSpace(studio._workspace.Project.DefaultNavigationMenuId))
            {
                studio._workspace.Project.DefaultNavigationMenuId = clone.Id;
            }
        }
        internal void Remove()
        {
            studio._workspace.Project.NavigationMenus.Remove(clone);
            // Always writes previousDefault back, whatever the default is now.
            studio._workspace.Project.DefaultNavigationMenuId = previousDefault;
        }
    }
    /// <summary>
    /// Sorts palette items by the position of their category in categoryOrder.
    /// </summary>
    private sealed class PaletteCategoryOrder
    {
        public string[] categoryOrder;
        public PaletteCategoryOrder()
        {
        }
        /// <summary>
        /// Categories that are not listed rank at categoryOrder.Length, after every listed one, and
        /// tie with each other. For example, with order ["Basic", "Charts"], "Charts" ranks 1 and
        /// "Custom" ranks 2.
        /// </summary>
        internal int RankCategory(string category)
        {
            var index = Array.IndexOf(categoryOrder, category);
            return index < 0 ? categoryOrder.Length : index;
        }
        internal int RankItem(PaletteItemViewModel item)
        {
            return RankCategory(item.Category);
        }
    }
    private sealed partial class GlobalSearchQuery
    {
        /// <summary>
        /// The search text. Matches passes it to string.Contains, so it must not be null.
        /// </summary>
        public string query;
        public Func<SceneNode, bool> nodeFilter;
        public Func<TagDefinition, bool> tagFilter;
        public Func<ComponentDefinition, bool> componentFilter;
        public GlobalSearchQuery()
        {
        }
        /// <summary>
        /// Case-insensitive under the current culture. Null values are skipped, because the
        /// comparison with true turns a null result into false. For example, the query "pump"
        /// matches "Pump_01" but not null.
        /// </summary>
        internal bool Matches(params string[] values)
        {
            return values.Any(value => value?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true);
        }
        internal bool NodeMatches(SceneNode node)
        {
            // A scene node is found by its Id or its Kind, never by other properties.
            return Matches(node.Id, node.Kind);
        }
    }
    // Declarations of the compiler-generated closure state the classes above use (their other halves were lost).
    private sealed class StudioScope
    {
        /// <summary>
        /// Shared reference to the studio. The other classes reach it through chains such as
        /// duplication.studioScope.studio.
        /// </summary>
        public StudioViewModel studio = null!;
    }
    private sealed class TreeItemDuplication
    {
        public StudioScope studioScope = null!;
    }
    private sealed class DeviceDuplicationScope
    {
        /// <summary>
        /// The source device being duplicated. Its ConnectionId is the primary that CloneTagForCopy
        /// maps for tags with a blank connection.
        /// </summary>
        public DeviceDefinition device = null!;
        public StudioScope studioScope = null!;
    }
    private sealed partial class DeviceDuplication
    {
        /// <summary>
        /// New ids for the cloned tags, in the same order as the source tags that CloneTagForCopy
        /// is called for.
        /// </summary>
        public string[] tagIds = [];
        public DeviceDefinition clone = null!;
        /// <summary>
        /// Maps each source connection id to its clone's id, using ordinal keys.
        /// </summary>
        public Dictionary<string, string> channelMap = new(StringComparer.Ordinal);
        public DeviceDuplicationScope deviceScope = null!;
        /// <summary>
        /// The cloned tags that Add and Remove handle as a group.
        /// </summary>
        public TagDefinition[] clonedTags = [];
        public ConnectionDefinition[] clonedConnections = [];
    }
    private sealed class TagCloner
    {
        /// <summary>
        /// The single instance whose CloneKeepingId method backs the static delegate.
        /// </summary>
        public static readonly TagCloner instance = new();
        /// <summary>
        /// Starts as null and is assigned on first use by ApplyState. After that, every
        /// DeviceWorkbookImport shares it.
        /// </summary>
        public static Func<TagDefinition, TagDefinition>? cloneKeepingId;
        /// <summary>
        /// Calls CloneTag with the tag's own Id, so a reapplied snapshot keeps the ids that other
        /// items refer to.
        /// </summary>
        internal TagDefinition CloneKeepingId(TagDefinition tag) => CloneTag(tag, tag.Id);
    }
}
