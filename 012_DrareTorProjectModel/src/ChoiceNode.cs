/*
 * Holds the settings of a toggle, radio button, check box or combo box component as strings and
 * flags, with every default set in the constructor. The node's Kind is simply the name of its
 * ChoiceKind.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// A stateful on/off component or a single choice from a set of fixed options.
/// </summary>
public sealed class ChoiceNode : SceneNode
{
    public ChoiceNode(string id, ChoiceKind choiceKind)
        : base(id)
    {
        ChoiceKind = choiceKind;
        Binding = string.Empty;
        Command = string.Empty;
        Text = string.Empty;
        OnText = "On";
        OffText = "Off";
        OnValue = "true";
        OffValue = "false";
        SelectedValue = "1";
        GroupName = string.Empty;
        // Default options are label=value pairs separated by semicolons; this class only stores
        // the text and does not parse it.
        Options = "Option 1=1;Option 2=2";
        ActiveFill = "#276FDB";
    }

    /// <summary>
    /// Kind follows ChoiceKind live, so changing ChoiceKind after construction also changes Kind,
    /// e.g. ComboBox gives "ComboBox".
    /// </summary>
    public override string Kind => ChoiceKind.ToString();
    public ChoiceKind ChoiceKind { get; set; }
    public string Binding { get; set; }
    public string Command { get; set; }
    public string Text { get; set; }
    public string OnText { get; set; }
    public string OffText { get; set; }
    public string OnValue { get; set; }
    public string OffValue { get; set; }
    public string SelectedValue { get; set; }
    public string GroupName { get; set; }
    public string Options { get; set; }
    public bool AllowIndeterminate { get; set; }
    public bool Inverted { get; set; }
    public bool AllowEmpty { get; set; }
    public bool ReadOnly { get; set; }
    public bool ConfirmWrite { get; set; }
    public string ActiveFill { get; set; }
}
