/*
 * Holds the settings of a needle gauge in one of three styles. The constructor derives the sweep
 * angles and the threshold display from the style, and Kind maps the style to one of three kind
 * names. Colors, thresholds and zones are plain stored values.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// A semantic gauge whose pointer and arc color follow Normal, Warning, or Alarm state.
/// </summary>
public sealed class NeedleGaugeNode : SceneNode
{
    public NeedleGaugeNode(string id, NeedleGaugeStyle gaugeStyle)
        : base(id)
    {
        GaugeStyle = gaugeStyle;
        Binding = string.Empty;
        Maximum = 100;
        // Arc style sweeps from -135 to 135 degrees, 270 in total; the other styles use -225 to
        // 45, also a 270-degree sweep but turned by 90 degrees.
        StartAngle = gaugeStyle == NeedleGaugeStyle.Arc ? -135 : -225;
        EndAngle = gaugeStyle == NeedleGaugeStyle.Arc ? 135 : 45;
        MajorDivisions = 10;
        MinorDivisions = 5;
        Unit = string.Empty;
        ShowValue = true;
        ShowScaleLabels = true;
        ScaleColor = "#EEF1F8";
        NormalColor = "#35C77A";
        WarningColor = "#E6B93A";
        AlarmColor = "#F06A6A";
        WarningThreshold = 70;
        AlarmThreshold = 90;
        // Only Alarm style starts with Sectors; Arc and Circular start with Band. Changing
        // GaugeStyle later does not recompute these angles or this display.
        ThresholdDisplay = gaugeStyle == NeedleGaugeStyle.Alarm
            ? NeedleGaugeThresholdDisplay.Sectors
            : NeedleGaugeThresholdDisplay.Band;
        DampingMilliseconds = 180;
        // Zones are value:color pairs separated by semicolons, lining up with the 70 and 90
        // thresholds and the 100 maximum set above.
        AlarmZones = "70:#35C77A;90:#E6B93A;100:#F06A6A";
    }

    /// <summary>
    /// Any style other than Arc or Circular gives AlarmGauge, including values outside the enum.
    /// </summary>
    public override string Kind => GaugeStyle switch
    {
        NeedleGaugeStyle.Arc => "NeedleGauge",
        NeedleGaugeStyle.Circular => "AnalogGauge",
        _ => "AlarmGauge"
    };
    public NeedleGaugeStyle GaugeStyle { get; set; }
    public string Binding { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    public int MajorDivisions { get; set; }
    public int MinorDivisions { get; set; }
    public string Unit { get; set; }
    public int Decimals { get; set; }
    public bool ShowValue { get; set; }
    public bool ShowScaleLabels { get; set; }
    public string ScaleColor { get; set; }
    public string NormalColor { get; set; }
    public string WarningColor { get; set; }
    public string AlarmColor { get; set; }
    /// <summary>
    /// NeedleColor is an alias for NormalColor; writing either changes both.
    /// </summary>
    public string NeedleColor { get => NormalColor; set => NormalColor = value; }
    public double WarningThreshold { get; set; }
    public double AlarmThreshold { get; set; }
    public NeedleGaugeThresholdDisplay ThresholdDisplay { get; set; }
    public double DampingMilliseconds { get; set; }
    public string AlarmZones { get; set; }
}
