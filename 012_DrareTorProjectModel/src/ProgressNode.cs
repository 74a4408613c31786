/*
 * Holds the settings of a horizontal or vertical bar indicator: value range, threshold colors and
 * scale options. The constructor sets the defaults, and Kind depends only on Orientation.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// Passive linear value indicator with optional threshold colors.
/// </summary>
public sealed class ProgressNode : SceneNode
{
    public ProgressNode(string id, ComponentOrientation orientation)
        : base(id)
    {
        Orientation = orientation;
        Binding = string.Empty;
        // Minimum stays 0, so the default range is 0 to 100 with the warning threshold at 70 and
        // the alarm threshold at 90.
        Maximum = 100;
        ShowValue = true;
        Unit = string.Empty;
        WarningThreshold = 70;
        AlarmThreshold = 90;
        NormalColor = "#35C77A";
        WarningColor = "#E6B93A";
        AlarmColor = "#F06A6A";
        MajorDivisions = 5;
        MinorDivisions = 4;
        ShowScaleLabels = true;
        ScaleColor = "#EEF1F8";
        ScalePlacement = ProgressScalePlacement.End;
    }

    /// <summary>
    /// Any orientation other than Horizontal reports VerticalProgress.
    /// </summary>
    public override string Kind => Orientation == ComponentOrientation.Horizontal
        ? "HorizontalProgress"
        : "VerticalProgress";
    public ComponentOrientation Orientation { get; set; }
    public string Binding { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; }
    public bool Reversed { get; set; }
    public bool ShowValue { get; set; }
    public bool ShowPercent { get; set; }
    public string Unit { get; set; }
    /// <summary>
    /// ThresholdMode is not set in the constructor and starts at the enum's zero value.
    /// </summary>
    public ProgressThresholdMode ThresholdMode { get; set; }
    public double WarningThreshold { get; set; }
    public double AlarmThreshold { get; set; }
    public string NormalColor { get; set; }
    public string WarningColor { get; set; }
    public string AlarmColor { get; set; }
    /// <summary>
    /// ShowScale starts false, although divisions, labels, scale color and placement all have
    /// presets from the constructor.
    /// </summary>
    public bool ShowScale { get; set; }
    public int MajorDivisions { get; set; }
    public int MinorDivisions { get; set; }
    public bool ShowScaleLabels { get; set; }
    public string ScaleColor { get; set; }
    public ProgressScalePlacement ScalePlacement { get; set; }
}
