/*
 * Immutable guide placed at a coordinate on one axis, unlocked and visible by default.
 */
namespace DrareTor.ProjectModel;

public sealed record ScreenGuideDefinition(String Id, ScreenGuideAxis Axis, Double Coordinate, Boolean Locked = false, Boolean Visible = true);
