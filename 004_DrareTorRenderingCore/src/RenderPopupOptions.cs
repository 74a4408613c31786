using DrareTor.ProjectModel;

namespace DrareTor.Rendering.Core;

/// <summary>
/// Render-time view of a popup's settings: modality, dragging, resizing, close behaviour, placement,
/// size limits and the overlay drawn behind a modal popup.
/// </summary>
public sealed record RenderPopupOptions(
    string Title,
    bool Modal = true,
    bool Draggable = true,
    bool Resizable = false,
    bool ShowCloseButton = true,
    bool CloseOnEscape = true,
    bool CloseOnOutsideClick = false,
    bool CloseOnNavigate = true,
    bool AllowMultipleInstances = false,
    PopupPosition Position = PopupPosition.Cursor,
    double? InitialX = null,
    double? InitialY = null,
    double MinWidth = 120,
    double MinHeight = 80,
    double? MaxWidth = null,
    double? MaxHeight = null,
    string OverlayColor = "#000000",
    double OverlayOpacity = 0.45);
