/*
 * Plain enums that classify search results, notification levels and project tree items. None of
 * them has the Flags attribute, so each value is a single choice and not a combination.
 */
namespace DrareTor.Studio.ViewModels;

public enum StudioSearchResultKind { Screen, Object, Tag, Component }
public enum StudioNotificationLevel { Info, Success, Warning, Error }
public enum ProjectTreeItemKind { Project, Folder, Screen, Navigation, Tag, HmiVariable, SystemVariable, Component, Faceplate, Device, RuntimeTarget, Asset, Connection, Simulator, Build }

/// <summary>
/// Role is finer than ProjectTreeItemKind. Kind has a single Folder value, while Role names each
/// folder separately, for example WorkingScreensFolder or PopupScreensFolder. None is the zero
/// value.
/// </summary>
public enum ProjectTreeItemRole
{
    None,
    Root,
    ConnectionsFolder,
    DevicesFolder,
    TagsFolder,
    HmiVariablesFolder,
    SystemVariablesFolder,
    RuntimeTargetsFolder,
    ScreensFolder,
    InterfaceFolder,
    WorkingScreensFolder,
    PopupScreensFolder,
    CommonScreensFolder,
    NavigationFolder,
    NavigationMenu,
    ComponentsFolder,
    FaceplatesFolder,
    AssetsFolder,
    UserFolder,
    Connection,
    Device,
    RuntimeTarget,
    Tag,
    HmiVariable,
    SystemVariable,
    Screen,
    Component,
    Faceplate,
    Asset
}
