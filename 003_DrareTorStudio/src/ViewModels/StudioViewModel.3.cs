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
        internal TagDefinition CloneTagForCopy(TagDefinition tag, int index)
        {
            var clonedTag = CloneTag(tag, tagIds[index]);
            clonedTag.DeviceId = clone.Id;
            if (tag.ConnectionId is not null && channelMap.TryGetValue(tag.ConnectionId, out var channelId))
            {
                clonedTag.ConnectionId = channelId;
            }
            else if (string.IsNullOrWhiteSpace(tag.ConnectionId) && channelMap.TryGetValue(deviceScope.device.ConnectionId ?? string.Empty, out var primaryChannelId))
            {
                clonedTag.ConnectionId = primaryChannelId;
            }
            return clonedTag;
        }
        internal void Remove()
        {
            foreach (var clonedTag in clonedTags)
            {
                deviceScope.studioScope.studio._workspace.Project.Tags.Remove(clonedTag);
            }
            deviceScope.studioScope.studio._workspace.Project.Devices.Remove(clone);
            foreach (var clonedConnection in clonedConnections)
            {
                deviceScope.studioScope.studio._workspace.Project.Connections.Remove(clonedConnection);
            }
        }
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
    private sealed class RuntimeTargetDuplication
    {
        public RuntimeTargetDefinition clone;
        public StudioViewModel.TreeItemDuplication duplication;
        public RuntimeTargetDuplication()
        {
        }
        internal void Remove()
        {
            duplication.studioScope.studio._workspace.Project.RuntimeTargets.Remove(clone);
        }
        internal void Add()
        {
            duplication.studioScope.studio._workspace.Project.RuntimeTargets.Add(clone);
        }
    }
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
    private sealed class zs
    {
        public StudioViewModel itu;
        public ProjectTreeItemViewModel item;
        public zs()
        {
        }
        internal (ConnectionDefinition Connection, int Index) itv(ConnectionDefinition connection)
        {
            return (connection, itu._workspace.Project.Connections.IndexOf(connection));
        }
        internal bool itw(DocumentViewModel document)
        {
            return document.ScreenId == item.ReferenceId;
        }
        internal bool itx(ProjectAssetDefinition candidate)
        {
            return candidate.Id == item.ReferenceId;
        }
    }
    private sealed class zt
    {
        public ConnectionDefinition ity;
        public DeviceDefinition itz;
        public RuntimeTargetDefinition iua;
        public ProjectFolderDefinition iub;
        public TagDefinition iuc;
        public DocumentViewModel iud;
        public ComponentDefinition iue;
        public FaceplateDefinition iuf;
        public ProjectAssetDefinition iug;
        public StudioViewModel.zs iuh;
        public zt()
        {
        }
        internal bool iui(TagDefinition tag)
        {
            return string.Equals(tag.ConnectionId, ity.Id, StringComparison.Ordinal)
                                    || (string.IsNullOrWhiteSpace(tag.ConnectionId)
                                        && iuh.itu._workspace.Project.FindDevice(tag.DeviceId ?? string.Empty)?.ConnectionId == ity.Id);
        }
        internal bool iuj(DeviceDefinition device)
        {
            return device.ConnectionId == ity.Id;
        }
        internal bool iuk(TagDefinition tag)
        {
            return tag.DeviceId == itz.Id;
        }
        internal bool iul(ConnectionDefinition connection)
        {
            return connection.DeviceId == itz.Id || connection.Id == itz.ConnectionId;
        }
        internal void ium()
        {
            iuh.itu._workspace.Project.RuntimeTargets.Remove(iua);
        }
        internal bool iun(ProjectFolderDefinition candidate)
        {
            return candidate.ParentId == iub.Id;
        }
        internal bool iuo(TagDefinition candidate)
        {
            return candidate.FolderId == iub.Id;
        }
        internal bool iup(DocumentViewModel candidate)
        {
            return candidate.Screen.FolderId == iub.Id;
        }
        internal bool iuq(ComponentDefinition candidate)
        {
            return candidate.FolderId == iub.Id;
        }
        internal bool iur(FaceplateDefinition candidate)
        {
            return candidate.FolderId == iub.Id;
        }
        internal bool ius(ProjectAssetDefinition candidate)
        {
            return candidate.FolderId == iub.Id;
        }
        internal void iut()
        {
            iuh.itu._workspace.Project.Tags.Remove(iuc);
        }
        internal bool iuu(ComponentInstanceNode candidate)
        {
            return candidate.DefinitionId == iue.Id;
        }
        internal void iuv()
        {
            iuh.itu._workspace.Project.Components.Remove(iue);
        }
        internal bool iuw(ComponentInstanceNode candidate)
        {
            return candidate.DefinitionId == iuf.Id;
        }
        internal bool iux(ButtonNode candidate)
        {
            return candidate.ActionType == ButtonActionType.OpenFaceplate
                                    && candidate.ActionTarget == iuf.Id;
        }
        internal void iuy()
        {
            iuh.itu._workspace.Project.Faceplates.Remove(iuf);
        }
        internal void iuz()
        {
            iuh.itu._workspace.Project.Assets.Remove(iug);
        }
    }
    private sealed class zu
    {
        public int index;
        public StudioViewModel.zt iva;
        public zu()
        {
        }
        internal void ivb()
        {
            iva.iuh.itu._workspace.Project.Assets.Insert(
                                                    Math.Min(index, iva.iuh.itu._workspace.Project.Assets.Count),
                                                    iva.iug);
        }
    }
    private sealed class zv
    {
        public DeviceDefinition owner;
        public string nextDefault;
        public int index;
        public string previousDefault;
        public StudioViewModel.zt ivc;
        public zv()
        {
        }
        internal bool ivd(ConnectionDefinition candidate)
        {
            return candidate.Id != ivc.ity.Id
                                        && candidate.DeviceId == owner.Id;
        }
        internal void ive()
        {
            ivc.iuh.itu._workspace.Project.Connections.Remove(ivc.ity);
            if (owner?.ConnectionId == ivc.ity.Id)
            {
                owner.ConnectionId = nextDefault;
            }
        }
        internal void ivf()
        {
            ivc.iuh.itu._workspace.Project.Connections.Insert(
                                                    Math.Min(index, ivc.iuh.itu._workspace.Project.Connections.Count),
                                                    ivc.ity);
            if (owner is not null)
            {
                owner.ConnectionId = previousDefault ?? string.Empty;
            }
        }
    }
    private sealed class zw
    {
        public (ConnectionDefinition Connection, int Index)[] channels;
        public int index;
        public StudioViewModel.zt ivg;
        public zw()
        {
        }
        internal void ivh()
        {
            foreach (var channel in channels)
            {
                ivg.iuh.itu._workspace.Project.Connections.Remove(channel.Connection);
            }
            ivg.iuh.itu._workspace.Project.Devices.Remove(ivg.itz);
        }
        internal void ivi()
        {
            ivg.iuh.itu._workspace.Project.Devices.Insert(
                                                    Math.Min(index, ivg.iuh.itu._workspace.Project.Devices.Count),
                                                    ivg.itz);
            foreach (var channel in channels.OrderBy(item => item.Index))
            {
                ivg.iuh.itu._workspace.Project.Connections.Insert(
                                                        Math.Min(channel.Index, ivg.iuh.itu._workspace.Project.Connections.Count),
                                                        channel.Connection);
            }
        }
    }
    private sealed class zx
    {
        public int index;
        public StudioViewModel.zt ivj;
        public zx()
        {
        }
        internal void ivk()
        {
            ivj.iuh.itu._workspace.Project.RuntimeTargets.Insert(
                                                    Math.Min(index, ivj.iuh.itu._workspace.Project.RuntimeTargets.Count),
                                                    ivj.iua);
        }
    }
    private sealed class zy
    {
        public ProjectFolderDefinition[] childFolders;
        public TagDefinition[] tagItems;
        public DocumentViewModel[] screens;
        public ComponentDefinition[] components;
        public FaceplateDefinition[] faceplates;
        public ProjectAssetDefinition[] assets;
        public StudioViewModel.zt ivl;
        public zy()
        {
        }
        internal void ivm()
        {
            foreach (var child in childFolders)
            {
                child.ParentId = ivl.iub.ParentId;
            }
            foreach (var tag in tagItems)
            {
                tag.FolderId = ivl.iub.ParentId;
            }
            foreach (var screen in screens)
            {
                screen.Screen.FolderId = ivl.iub.ParentId;
            }
            foreach (var component in components)
            {
                component.FolderId = ivl.iub.ParentId;
            }
            foreach (var faceplate in faceplates)
            {
                faceplate.FolderId = ivl.iub.ParentId;
            }
            foreach (var asset in assets)
            {
                asset.FolderId = ivl.iub.ParentId;
            }
            ivl.iuh.itu._workspace.Project.Folders.Remove(ivl.iub);
        }
        internal void ivn()
        {
            ivl.iuh.itu._workspace.Project.Folders.Add(ivl.iub);
            foreach (var child in childFolders)
            {
                child.ParentId = ivl.iub.Id;
            }
            foreach (var tag in tagItems)
            {
                tag.FolderId = ivl.iub.Id;
            }
            foreach (var screen in screens)
            {
                screen.Screen.FolderId = ivl.iub.Id;
            }
            foreach (var component in components)
            {
                component.FolderId = ivl.iub.Id;
            }
            foreach (var faceplate in faceplates)
            {
                faceplate.FolderId = ivl.iub.Id;
            }
            foreach (var asset in assets)
            {
                asset.FolderId = ivl.iub.Id;
            }
        }
    }
    private sealed class zz
    {
        public int index;
        public StudioViewModel.zt ivo;
        public zz()
        {
        }
        internal void ivp()
        {
            ivo.iuh.itu._workspace.Project.Tags.Insert(
                                                                Math.Min(index, ivo.iuh.itu._workspace.Project.Tags.Count),
                                                                ivo.iuc);
        }
    }
    private sealed class aaa
    {
        public bool wasDefault;
        public int index;
        public StudioViewModel.zt ivq;
        public aaa()
        {
        }
        internal void ivr()
        {
            ivq.iuh.itu.Documents.Remove(ivq.iud);
            if (wasDefault)
            {
                ivq.iuh.itu._workspace.Project.DefaultScreenId = ivq.iuh.itu.Documents[ 0 ].ScreenId;
            }
            ivq.iuh.itu.SelectedDocument = ivq.iuh.itu.Documents.FirstOrDefault();
        }
        internal void ivs()
        {
            ivq.iuh.itu.Documents.Insert(
                                                            Math.Min(index, ivq.iuh.itu.Documents.Count),
                                                            ivq.iud);
            if (wasDefault)
            {
                ivq.iuh.itu._workspace.Project.DefaultScreenId = ivq.iud.ScreenId;
            }
            ivq.iuh.itu.SelectedDocument = ivq.iud;
        }
    }
    private sealed class aab
    {
        public int index;
        public StudioViewModel.zt ivt;
        public aab()
        {
        }
        internal void ivu()
        {
            ivt.iuh.itu._workspace.Project.Components.Insert(
                                                                Math.Min(index, ivt.iuh.itu._workspace.Project.Components.Count),
                                                                ivt.iue);
        }
    }
    private sealed class aac
    {
        public int index;
        public StudioViewModel.zt ivv;
        public aac()
        {
        }
        internal void ivw()
        {
            ivv.iuh.itu._workspace.Project.Faceplates.Insert(
                                                                Math.Min(index, ivv.iuh.itu._workspace.Project.Faceplates.Count),
                                                                ivv.iuf);
        }
    }
    private sealed class aam
    {
        public TreeDeletionTargets targets;
        public Func<NavigationItemDefinition, bool> iyp;
        public Func<NavigationMenuDefinition, bool> iyq;
        public Func<DocumentViewModel, bool> iyr;
        public Func<TagDefinition, bool> iys;
        public Func<ConnectionDefinition, bool> iyt;
        public Func<DeviceDefinition, bool> iyu;
        public Func<RuntimeTargetDefinition, bool> iyv;
        public Func<DeviceDefinition, bool> iyw;
        public Func<ComponentDefinition, bool> iyx;
        public Func<FaceplateDefinition, bool> iyy;
        public Func<ProjectAssetDefinition, bool> iyz;
        public Func<ProjectFolderDefinition, bool> iza;
        public aam()
        {
        }
        internal bool izb(NavigationItemDefinition item)
        {
            return item.Kind is NavigationItemKind.Screen or NavigationItemKind.Popup
                                        && targets.ScreenIds.Contains(item.Target);
        }
        internal bool izc(NavigationMenuDefinition item)
        {
            return targets.NavigationMenuIds.Contains(item.Id);
        }
        internal bool izd(DocumentViewModel document)
        {
            return targets.ScreenIds.Contains(document.ScreenId);
        }
        internal bool ize(TagDefinition item)
        {
            return targets.TagIds.Contains(item.Id);
        }
        internal bool izf(ConnectionDefinition item)
        {
            return targets.ConnectionIds.Contains(item.Id);
        }
        internal bool izg(DeviceDefinition item)
        {
            return targets.DeviceIds.Contains(item.Id);
        }
        internal bool izh(RuntimeTargetDefinition item)
        {
            return targets.RuntimeTargetIds.Contains(item.Id);
        }
        internal bool izi(DeviceDefinition device)
        {
            return targets.ConnectionIds.Contains(device.ConnectionId);
        }
        internal bool izj(ComponentDefinition item)
        {
            return targets.ComponentIds.Contains(item.Id);
        }
        internal bool izk(FaceplateDefinition item)
        {
            return targets.FaceplateIds.Contains(item.Id);
        }
        internal bool izl(ProjectAssetDefinition item)
        {
            return targets.AssetIds.Contains(item.Id);
        }
        internal bool izm(ProjectFolderDefinition item)
        {
            return targets.FolderIds.Contains(item.Id);
        }
    }

    private sealed class aan
    {
        public DeviceDefinition device;
        internal bool izn(ConnectionDefinition connection)
        {
            return connection.DeviceId == device.Id;
        }
    }

    private sealed class aaq
    {
        public IReadOnlySet<string> tagIds;
        public string replacementTagId;
        public Func<KeyValuePair<string, string>, bool> izs;
        public Func<KeyValuePair<string, string>, bool> izt;
        public aaq()
        {
        }
        internal string izu(string value)
        {
            return value is not null && tagIds.Contains(value)
                                    ? replacementTagId ?? string.Empty
                                    : value ?? string.Empty;
        }
        internal bool izv(KeyValuePair<string, string> pair)
        {
            return tagIds.Contains(pair.Value);
        }
        internal bool izw(KeyValuePair<string, string> pair)
        {
            return tagIds.Contains(pair.Value);
        }
    }
    private sealed class aat
    {
        public TagDefinition jab;
        public DocumentViewModel jac;
        public ComponentDefinition jad;
        public FaceplateDefinition jae;
        public ProjectAssetDefinition jaf;
        public aat()
        {
        }
        internal string jag()
        {
            return jab.FolderId;
        }
        internal void jah(string value)
        {
            jab.FolderId = value;
        }
        internal string jai()
        {
            return jac.Screen.FolderId;
        }
        internal void jaj(string value)
        {
            jac.Screen.FolderId = value;
        }
        internal string jak()
        {
            return jad.FolderId;
        }
        internal void jal(string value)
        {
            jad.FolderId = value;
        }
        internal string jam()
        {
            return jae.FolderId;
        }
        internal void jan(string value)
        {
            jae.FolderId = value;
        }
        internal string jao()
        {
            return jaf.FolderId;
        }
        internal void jap(string value)
        {
            jaf.FolderId = value;
        }
    }

    private sealed class aay
    {
        public string deviceId;
        public HashSet<string> outsideIds;
        public IReadOnlyList<ProjectFolderDefinition> additionalFolders;
        public StudioViewModel jaz;
        public DeviceDefinition device;
        public ConnectionDefinition connection;
        public TagDefinition[] beforeTags;
        public DeviceDefinition beforeDevice;
        public ConnectionDefinition beforeConnection;
        public TagDefinition[] afterTags;
        public DeviceDefinition afterDevice;
        public ConnectionDefinition afterConnection;
        public Func<TagDefinition, bool> jba;
        public Func<ConnectionDefinition, bool> jbb;
        public aay()
        {
        }
        internal bool jbc(TagDefinition tag)
        {
            return !string.Equals(tag.DeviceId, deviceId, StringComparison.Ordinal);
        }
        internal bool jbd(TagDefinition tag)
        {
            return tag.DeviceId == deviceId;
        }
        internal bool jbe(TagDefinition tag)
        {
            return tag.DeviceId != deviceId;
        }
        internal bool jbf(TagDefinition tag)
        {
            return !IsTagId(tag.Id) || outsideIds.Contains(tag.Id);
        }
        internal bool jbg(TagDefinition tag)
        {
            return !IsTagId(tag.Id) || outsideIds.Contains(tag.Id);
        }
        internal void jbh(IReadOnlyList<TagDefinition> tags, DeviceDefinition deviceState,
                        ConnectionDefinition connectionState, bool includeAdditionalFolders)
        {
            foreach (var folder in additionalFolders)
            {
                if (includeAdditionalFolders)
                {
                    if (jaz._workspace.Project.FindFolder(folder.Id) is null)
                    {
                        jaz._workspace.Project.Folders.Add(folder);
                    }
                }
                else
                {
                    jaz._workspace.Project.Folders.Remove(folder);
                }
            }
            foreach (var tag in jaz._workspace.Project.Tags.Where(jba ??= jbi).ToArray())
            {
                jaz._workspace.Project.Tags.Remove(tag);
            }
            foreach (var tag in tags.Select(xz.iew ??= xz.hyz.imn))
            {
                jaz._workspace.Project.Tags.Add(tag);
            }
            CopyDevice(deviceState, device);
            if (connection is not null && connectionState is not null)
            {
                CopyConnection(connectionState, connection);
            }
            foreach (var endpoint in jaz._workspace.Project.Connections.Where(jbb ??= jbj))
            {
                endpoint.Host = device.Host;

                if (endpoint.Protocol == TagProtocol.OpcUa
                    && Uri.TryCreate(endpoint.EndpointUrl, UriKind.Absolute, out var endpointUri))
                {
                    var endpointBuilder = new UriBuilder(endpointUri)
                    {
                        Host = device.Host
                    };
                    endpoint.EndpointUrl = endpointBuilder.Uri.ToString().TrimEnd('/');
                }
            }
        }
        internal bool jbi(TagDefinition tag)
        {
            return tag.DeviceId == deviceId;
        }
        internal bool jbj(ConnectionDefinition candidate)
        {
            return candidate.DeviceId == device.Id || candidate.Id == device.ConnectionId;
        }
        internal void jbk()
        {
            jbh(beforeTags, beforeDevice, beforeConnection, false);
        }
        internal void jbl()
        {
            jbh(afterTags, afterDevice, afterConnection, true);
        }
    }
    private sealed class aaz
    {
        public ScreenDefinition screen;
        public StudioViewModel jbm;
        public DocumentViewModel document;
        public string previousCommonScreenId;
        public aaz()
        {
        }
        internal bool jbn(DocumentViewModel item)
        {
            return string.Equals(item.ScreenId, screen.Id, StringComparison.Ordinal);
        }
        internal void jbo()
        {
            if (!jbm.Documents.Contains(document))
            {
                jbm.Documents.Add(document);
            }
            if (screen.Kind == ScreenKind.Common && string.IsNullOrWhiteSpace(jbm._workspace.Project.CommonScreenId))
            {
                jbm._workspace.Project.CommonScreenId = screen.Id;
            }
        }
        internal void jbp()
        {
            jbm.Documents.Remove(document);
            if (string.Equals(jbm._workspace.Project.CommonScreenId, screen.Id, StringComparison.Ordinal))
            {
                jbm._workspace.Project.CommonScreenId = previousCommonScreenId;
            }
            if (jbm.SelectedDocument == document)
            {
                jbm.SelectedDocument = jbm.Documents.FirstOrDefault();
            }
        }
    }
    private sealed class abb
    {
        public StudioViewModel jbr;
        public NavigationMenuDefinition clone;
        public string previousDefault;
        public abb()
        {
        }
        internal void jbs()
        {
            if (!jbr._workspace.Project.NavigationMenus.Contains(clone))
            {
                jbr._workspace.Project.NavigationMenus.Add(clone);
            }
            if (string.IsNullOrWhiteSpace(jbr._workspace.Project.DefaultNavigationMenuId))
            {
                jbr._workspace.Project.DefaultNavigationMenuId = clone.Id;
            }
        }
        internal void jbt()
        {
            jbr._workspace.Project.NavigationMenus.Remove(clone);
            jbr._workspace.Project.DefaultNavigationMenuId = previousDefault;
        }
    }
    private sealed class abm
    {
        public string[] categoryOrder;
        public abm()
        {
        }
        internal int jda(string category)
        {
            var index = Array.IndexOf(categoryOrder, category);
            return index < 0 ? categoryOrder.Length : index;
        }
        internal int jdb(PaletteItemViewModel item)
        {
            return jda(item.Category);
        }
    }
    private sealed partial class abn
    {
        public string query;
        public Func<SceneNode, bool> jdc;
        public Func<TagDefinition, bool> jdd;
        public Func<ComponentDefinition, bool> jde;
        public abn()
        {
        }
        internal bool jdf(params string[] values)
        {
            return values.Any(value => value?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true);
        }
        internal bool jdh(SceneNode node)
        {
            return jdf(node.Id, node.Kind);
        }
    }
    // Declarations of the compiler-generated closure state the classes above use (their other halves were lost).
    private sealed class StudioScope
    {
        public StudioViewModel studio = null!;
    }
    private sealed class TreeItemDuplication
    {
        public StudioScope studioScope = null!;
    }
    private sealed class DeviceDuplicationScope
    {
        public DeviceDefinition device = null!;
        public StudioScope studioScope = null!;
    }
    private sealed partial class DeviceDuplication
    {
        public string[] tagIds = [];
        public DeviceDefinition clone = null!;
        public Dictionary<string, string> channelMap = new(StringComparer.Ordinal);
        public DeviceDuplicationScope deviceScope = null!;
        public TagDefinition[] clonedTags = [];
        public ConnectionDefinition[] clonedConnections = [];
    }
    private sealed class xz
    {
        public static readonly xz hyz = new();
        public static Func<TagDefinition, TagDefinition>? iew;
        internal TagDefinition imn(TagDefinition tag) => CloneTag(tag, tag.Id);
    }
}
