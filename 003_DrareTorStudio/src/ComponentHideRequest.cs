using System.Windows;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio;

/// <summary>
/// A pending auto-hide of the floating Components palette after it inserted <paramref name="Node"/>. It is carried out
/// only while everything it was made for still holds: the same palette window, project opening, document and node.
/// </summary>
internal sealed record ComponentHideRequest(
    Window ComponentWindow,
    StudioViewModel Studio,
    string ContextToken,
    DocumentViewModel Document,
    string ScreenId,
    string NodeId,
    SceneNode Node)
{
    public bool CanHide(StudioViewModel studio, Window? componentWindow, WorkspacePanelState state) =>
        ReferenceEquals(studio, Studio) &&
        ReferenceEquals(componentWindow, ComponentWindow) &&
        componentWindow.IsVisible &&
        studio.IsProjectOpen &&
        studio.ProjectContextToken == ContextToken &&
        studio.Documents.Contains(Document) &&
        Document.ScreenId == ScreenId &&
        ReferenceEquals(Document.Screen.FindNode(NodeId), Node) &&
        WorkspacePanelLayout.ShouldAutoHide(studio.Settings.AutoHideFloatingComponents, state, insertionSucceeded: true, nativeDragActive: false);
}
