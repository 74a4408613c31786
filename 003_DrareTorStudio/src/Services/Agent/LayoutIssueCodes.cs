/*
 * String codes for layout diagnostics, all prefixed LAYOUT_ and further split into NODE, CONTROL
 * and SCREEN groups. Because these are const, their text is compiled into every assembly that
 * references them.
 */
namespace DrareTor.Studio.Services.Agent;

public static class LayoutIssueCodes
{
    public const string InvalidGeometry = "LAYOUT_NODE_INVALID_GEOMETRY";
    public const string NonPositiveSize = "LAYOUT_NODE_NON_POSITIVE_SIZE";
    public const string TinyNode = "LAYOUT_NODE_TINY";
    public const string OffScreen = "LAYOUT_NODE_OFFSCREEN";
    public const string PartialOutOfBounds = "LAYOUT_NODE_PARTIAL_OUT_OF_BOUNDS";
    public const string ControlOverlap = "LAYOUT_CONTROL_OVERLAP";
    public const string ControlsTooClose = "LAYOUT_CONTROLS_TOO_CLOSE";
    public const string TextControlCollision = "LAYOUT_TEXT_CONTROL_COLLISION";
    public const string LineThroughControl = "LAYOUT_LINE_THROUGH_CONTROL";
    public const string DuplicatePosition = "LAYOUT_DUPLICATE_POSITION";
    public const string HiddenControl = "LAYOUT_HIDDEN_CONTROL";
    public const string CrowdedRegion = "LAYOUT_CROWDED_REGION";
    public const string UnbalancedMargins = "LAYOUT_UNBALANCED_MARGINS";
    public const string EmptyScreen = "LAYOUT_SCREEN_EMPTY";
    public const string AnalysisTruncated = "LAYOUT_ANALYSIS_TRUNCATED";

    /// <summary>
    /// InvalidScreenSize is kept apart from the node and control codes; like EmptyScreen, its value
    /// carries the SCREEN segment.
    /// </summary>
    public const string InvalidScreenSize = "LAYOUT_SCREEN_SIZE_INVALID";
}
