/*
 * Holds the settings of a two-handle slider whose lower and upper handles each have their own
 * binding and command. The constructor sets a 0 to 100 range with step 1 and preset thumb styling,
 * and Kind depends only on Orientation.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// Two-handle slider for independently bound lower and upper values.
/// </summary>
public sealed class RangeSliderNode : SceneNode
{
    public RangeSliderNode(string id, ComponentOrientation orientation)
        : base(id)
    {
        Orientation = orientation;
        LowerBinding = string.Empty;
        LowerCommand = string.Empty;
        UpperBinding = string.Empty;
        UpperCommand = string.Empty;
        Maximum = 100;
        Step = 1;
        ShowValue = true;
        ActiveFill = "#276FDB";
        ThumbFill = "#EEF1F8";
        ThumbWidth = 18;
        // A corner radius of 9 is half the thumb width of 18, so the thumb ends are fully rounded.
        ThumbCornerRadius = 9;
        ThumbStrokeWidth = 2;
        ThumbStroke = "#276FDB";
    }

    /// <summary>
    /// Any orientation other than Horizontal reports VerticalRangeSlider.
    /// </summary>
    public override string Kind => Orientation == ComponentOrientation.Horizontal
        ? "HorizontalRangeSlider"
        : "VerticalRangeSlider";
    public ComponentOrientation Orientation { get; set; }
    public string LowerBinding { get; set; }
    public string LowerCommand { get; set; }
    public string UpperBinding { get; set; }
    public string UpperCommand { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; }
    public double Step { get; set; }
    /// <summary>
    /// MinimumSpan and AllowCross start at 0 and false; this class stores them but enforces no
    /// relation between the two handles.
    /// </summary>
    public double MinimumSpan { get; set; }
    public bool Reversed { get; set; }
    public bool AllowCross { get; set; }
    public bool ShowValue { get; set; }
    public bool ContinuousWrite { get; set; }
    public string ActiveFill { get; set; }
    public bool ReadOnly { get; set; }
    /// <summary>
    /// Precision is not set in the constructor and starts at 0.
    /// </summary>
    public int Precision { get; set; }
    public string ThumbFill { get; set; }
    public double ThumbWidth { get; set; }
    public double ThumbCornerRadius { get; set; }
    public double ThumbStrokeWidth { get; set; }
    public string ThumbStroke { get; set; }
}
