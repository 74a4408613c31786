/*
 * Defines an immutable value record for one selectable asset, holding its identity, display text,
 * origin and an optional file path or preview visuals.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using DrareTor.ProjectModel;
using DrareTor.ProjectSystem;
using DrareTor.Rendering.Core;
using DrareTor.Studio;
using DrareTor.Studio.Modals;

namespace DrareTor.Studio
{
    /// <summary>
    /// Record equality compares every positional member, so options with equal Id but different
    /// previews are unequal; omitted arguments default to Project source and empty Category.
    /// </summary>
    public sealed record AssetPickerOption(
        string Id,
        string Name,
        string Detail,
        AssetPickerSourceKind SourceKind = AssetPickerSourceKind.Project,
        string Category = "",
        string? FilePath = null,
        Geometry? PreviewGeometry = null,
        ImageSource? PreviewImage = null);
}
