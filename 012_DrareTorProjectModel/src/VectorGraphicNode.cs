/*
 * Holds the geometry and stroke settings of one vector shape kind: a point list, path data with
 * its view box, arc angles, arrowheads and line endpoints. The constructor presets defaults, and
 * Kind is the VectorGraphicKind name.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// Vector artwork authored inside a reusable Graphic.
/// </summary>
public sealed class VectorGraphicNode : SceneNode
{
    public VectorGraphicNode(string id, VectorGraphicKind graphicKind)
        : base(id)
    {
        GraphicKind = graphicKind;
        // The default points form a horizontal line from (0,50) to (100,50), across the middle of
        // the 100 by 100 view box set below.
        Points = "0,50 100,50";
        PathData = string.Empty;
        // The default arc runs from -135 to 135 degrees, the same 270-degree sweep as the Arc
        // needle gauge.
        ArcStartAngle = -135;
        ArcEndAngle = 135;
        PathViewBoxWidth = 100;
        PathViewBoxHeight = 100;
        LineCap = "Round";
        LineJoin = "Round";
        ArmThickness = 24;
        ArrowHeadLength = 36;
        ArrowHeadWidth = 48;
        StartEndpointSize = 14;
        EndEndpointSize = 14;
    }

    public VectorGraphicKind GraphicKind { get; set; }
    public override string Kind => GraphicKind.ToString();
    public string Points { get; set; }
    public string PathData { get; set; }
    public double ArcStartAngle { get; set; }
    public double ArcEndAngle { get; set; }
    /// <summary>
    /// The view box origin starts at 0,0, so with the preset size the path space runs from 0 to 100
    /// on both axes.
    /// </summary>
    public double PathViewBoxX { get; set; }
    public double PathViewBoxY { get; set; }
    public double PathViewBoxWidth { get; set; }
    public double PathViewBoxHeight { get; set; }
    /// <summary>
    /// Closed and Smooth are not set in the constructor and start false.
    /// </summary>
    public bool Closed { get; set; }
    public bool Smooth { get; set; }
    public string LineCap { get; set; }
    public string LineJoin { get; set; }
    public double ArmThickness { get; set; }
    public double ArrowHeadLength { get; set; }
    public double ArrowHeadWidth { get; set; }
    /// <summary>
    /// Both arrow flags start false, and both endpoint shapes and directions start at their enum's
    /// zero value. Only the endpoint sizes get presets, 14 at each end.
    /// </summary>
    public bool ArrowAtStart { get; set; }
    public bool ArrowAtEnd { get; set; }
    public LineEndpointShape StartEndpointShape { get; set; }
    public LineEndpointShape EndEndpointShape { get; set; }
    public double StartEndpointSize { get; set; }
    public double EndEndpointSize { get; set; }
    public LineEndpointDirection StartEndpointDirection { get; set; }
    public LineEndpointDirection EndEndpointDirection { get; set; }
}
