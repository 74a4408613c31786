/*
 * Declares immutable positional records that carry a navigation menu, an asset and an HMI variable
 * as plain data; they perform no validation or logic of their own.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DrareTor.ProjectModel;
using DrareTor.Rendering.Core;

namespace DrareTor.ProjectPackaging;

/// <summary>
/// Only the first six parameters are required; the rest default to hex colour strings and numeric
/// sizes. Record equality compares Items by list reference, so equal items in separate lists make
/// descriptors unequal.
/// </summary>
public sealed record RuntimeNavigationMenuDescriptor(
    string Id,
    string Name,
    NavigationOrientation Orientation,
    NavigationPresentation Presentation,
    NavigationSubmenuMode SubmenuMode,
    IReadOnlyList<RuntimeNavigationItemDescriptor> Items,
    string Description = "",
    bool ShowIcons = true,
    bool ShowBadges = true,
    bool ShowSearch = false,
    bool ShowBackButton = false,
    bool ShowForwardButton = false,
    bool ShowBreadcrumbs = false,
    string BackgroundColor = "#15212A",
    string ItemColor = "#263A5B",
    string HoverColor = "#35507C",
    string ActiveColor = "#2F7DE1",
    string TextColor = "#EEF1F8",
    string BorderColor = "#3D4A5D",
    double BorderWidth = 1,
    double CornerRadius = 4,
    double ItemSpacing = 4,
    double Indent = 16);

/// <summary>
/// All four values are unchecked strings.
/// </summary>
public sealed record RuntimeAssetDescriptor(
    string Id,
    string Name,
    string Path,
    string ContentType);

/// <summary>
/// InitialValue stays a string whatever DataType says, and ScreenId is null unless given.
/// </summary>
public sealed record RuntimeHmiVariableDescriptor(
    string Id,
    string Name,
    HmiVariableType DataType,
    string InitialValue,
    bool Persistent,
    HmiVariableScope Scope,
    string? ScreenId = null);
