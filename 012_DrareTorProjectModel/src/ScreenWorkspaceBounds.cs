/*
 * Immutable position-and-size area with four extra edge values that default to zero.
 */
namespace DrareTor.ProjectModel;

public sealed record ScreenWorkspaceBounds(Double X, Double Y, Double Width, Double Height, Double Left = 0, Double Top = 0, Double Right = 0, Double Bottom = 0);
