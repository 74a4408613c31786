using DrareTor.ProjectModel;

namespace DrareTor.ProjectPackaging;

/// <summary>A screen or faceplate scene held in the package at <paramref name="Path"/>.</summary>
public sealed record RuntimeScreenDescriptor(
    string Id,
    string Name,
    string Path,
    ScreenKind Kind);
