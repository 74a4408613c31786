namespace DrareTor.ProjectModel;


/// <summary>Primitive kind of a vector graphic.</summary>
public enum VectorGraphicKind
{
    /// <summary>Line.</summary>
    Line,

    /// <summary>BezierPath.</summary>
    BezierPath,

    /// <summary>Arc.</summary>
    Arc,

    /// <summary>Path.</summary>
    Path,

    /// <summary>Polyline.</summary>
    Polyline,

    /// <summary>Polygon.</summary>
    Polygon,

    /// <summary>Triangle.</summary>
    Triangle,

    /// <summary>Cross.</summary>
    Cross,

    /// <summary>Arrow.</summary>
    Arrow,
}

/// <summary>Shape drawn at an endpoint of a line.</summary>
public enum LineEndpointShape
{
    /// <summary>None.</summary><summary>None</summary>
    None,

    /// <summary>Circle.</summary><summary>Circle</summary>
    Circle,

    /// <summary>Square.</summary><summary>Square</summary>
    Square,

    /// <summary>Triangle.</summary><summary>Triangle</summary>
    Triangle,

    /// <summary>Arrow.</summary><summary>Arrow</summary>
    Arrow,
}

/// <summary>Semantic facing direction of a line endpoint shape.</summary>
public enum LineEndpointDirection
{
    /// <summary>Outward.</summary><summary>Outward</summary>
    Outward,

    /// <summary>Inward.</summary><summary>Inward</summary>
    Inward,
}

/// <summary>Visual style of a needle gauge.</summary>
public enum NeedleGaugeStyle
{
    /// <summary>Arc.</summary>
    Arc,

    /// <summary>Circular.</summary>
    Circular,

    /// <summary>Alarm.</summary>
    Alarm,
}

/// <summary>How thresholds are drawn on a needle gauge.</summary>
public enum NeedleGaugeThresholdDisplay
{
    /// <summary>None.</summary>
    None,

    /// <summary>Markers.</summary>
    Markers,

    /// <summary>Band.</summary>
    Band,

    /// <summary>Sectors.</summary>
    Sectors,
}

/// <summary>Side of a progress bar on which its scale is placed.</summary>
public enum ProgressScalePlacement
{
    /// <summary>Start.</summary>
    Start,

    /// <summary>End.</summary>
    End,
}

/// <summary>How thresholds of a progress bar are evaluated.</summary>
public enum ProgressThresholdMode
{
    /// <summary>Rising.</summary>
    Rising,

    /// <summary>LowerUpper.</summary>
    LowerUpper,
}

/// <summary>Semantic role of a universal HMI node.</summary>
public enum NodeSemanticRole
{
    /// <summary>None.</summary>
    None,

    /// <summary>Main visual body.</summary>
    Body,

    /// <summary>Process connection symbol or port against a valve, pump, tank, pipe, or equipment.</summary>
    ProcessConnection,

    /// <summary>Electrical connection symbol or port.</summary>
    ElectricalConnection,

    /// <summary>Signal connection symbol or port.</summary>
    SignalConnection,

    /// <summary>Valve, pump, condition, door, gate, or equipment actuation.</summary>
    Actuator,

    /// <summary>Light, lamp, LED, symbol, value readout, status, or textual state.</summary>
    Indicator,

    /// <summary>Descriptive label or tag name.</summary>
    Label,

    /// <summary>Alarm symbol, text, status, or highlight.</summary>
    Alarm,

    /// <summary>Explicit operator interaction area.</summary>
    InteractionArea,
}
