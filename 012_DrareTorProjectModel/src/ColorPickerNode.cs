namespace DrareTor.ProjectModel;

/// <summary>
/// Binds and writes a color in the representation requested by the project.
/// </summary>
public sealed class ColorPickerNode : SceneNode
{
    public string Binding { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Palette { get; set; } = "#276FDB;#35C77A;#E6B93A;#F06A6A;#EEF1F8;#10131B";

    public ColorPickerNode(string id) : base(id)
    {
    }

    public override string Kind => "ColorPicker";
    public ColorValueFormat ValueFormat { get; set; }
    public bool AllowAlpha { get; set; }
    public bool ShowCode { get; set; } = true;
    public bool ConfirmWrite { get; set; }
}
