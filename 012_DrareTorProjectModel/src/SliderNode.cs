/*
 * Holds the settings of a single-handle slider with one binding and one command. The constructor
 * presets a 0 to 100 range with step 1 and the same thumb styling as RangeSliderNode, and Kind
 * depends only on Orientation.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// Linear operator control for floating-point and integer values, with optional commands.
/// </summary>
public sealed class SliderNode : SceneNode
{
    public SliderNode(string id, ComponentOrientation orientation)
        : base(id)
    {
        Orientation = orientation;
        Binding = string.Empty;
        Command = string.Empty;
        Maximum = 100;
        Step = 1;
        ShowValue = true;
        ActiveFill = "#276FDB";
        ThumbFill = "#EEF1F8";
        ThumbWidth = 18;
        ThumbCornerRadius = 9;
        ThumbStrokeWidth = 2;
        ThumbStroke = "#276FDB";
    }

    /// <summary>
    /// Any orientation other than Horizontal yields VerticalSlider.
    /// </summary>
    public override string Kind => Orientation == ComponentOrientation.Horizontal
        ? "HorizontalSlider"
        : "VerticalSlider";
    public ComponentOrientation Orientation { get; set; }
    public string Binding { get; set; }
    public string Command { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; }
    public double Step { get; set; }
    /// <summary>
    /// Reversed, ShowTicks, ContinuousWrite and ReadOnly are not set in the constructor, so all
    /// start false.
    /// </summary>
    public bool Reversed { get; set; }
    public bool ShowTicks { get; set; }
    public bool ShowValue { get; set; }
    public bool ContinuousWrite { get; set; }
    public string ActiveFill { get; set; }
    public bool ReadOnly { get; set; }
    public string ThumbFill { get; set; }
    public double ThumbWidth { get; set; }
    public double ThumbCornerRadius { get; set; }
    public double ThumbStrokeWidth { get; set; }
    public string ThumbStroke { get; set; }
}
