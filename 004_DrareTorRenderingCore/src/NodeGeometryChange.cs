/*
 * Holds one node's new position and size, with optional points and rotation.
 */
namespace DrareTor.Rendering.Core;

public sealed record NodeGeometryChange(
    string NodeId,
    double X,
    double Y,
    double Width,
    double Height,
    string? Points = null,
    double? Rotation = null);
