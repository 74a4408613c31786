/*
 * Holds the settings of an operator entry component for numbers, text or secrets; the constructor
 * fills in defaults and Kind is the InputKind name. Numeric limits, text limits, masking and write
 * behavior are all plain properties.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// An adaptive operator-entry component for numeric values, strings, and secrets.
/// </summary>
public sealed class InputNode : SceneNode
{
    public InputNode(string id, InputKind inputKind)
        : base(id)
    {
        InputKind = inputKind;
        Binding = string.Empty;
        Command = string.Empty;
        Placeholder = string.Empty;
        InitialValue = string.Empty;
        Step = 1;
        Unit = string.Empty;
        MaxLength = 128;
        Pattern = string.Empty;
        MaskCharacter = "•";
        ShowRevealButton = true;
        ClearAfterWrite = true;
        ShowButtons = true;
    }

    public override string Kind => InputKind.ToString();
    public InputKind InputKind { get; set; }
    public string Binding { get; set; }
    public string Command { get; set; }
    public string Placeholder { get; set; }
    public string InitialValue { get; set; }
    /// <summary>
    /// Minimum and Maximum are nullable and start null, unlike the non-nullable limits of the
    /// slider nodes.
    /// </summary>
    public double? Minimum { get; set; }
    public double? Maximum { get; set; }
    public double Step { get; set; }
    /// <summary>
    /// Decimals is not set in the constructor, so it starts at 0.
    /// </summary>
    public int Decimals { get; set; }
    public string Unit { get; set; }
    public int MaxLength { get; set; }
    public bool Multiline { get; set; }
    public string Pattern { get; set; }
    public string MaskCharacter { get; set; }
    public bool ShowRevealButton { get; set; }
    public bool ClearAfterWrite { get; set; }
    public bool ReadOnly { get; set; }
    /// <summary>
    /// AllowInput has no storage of its own; it reads and writes the inverse of ReadOnly, so
    /// setting AllowInput to false makes ReadOnly true.
    /// </summary>
    public bool AllowInput { get => !ReadOnly; set => ReadOnly = !value; }
    public bool ShowButtons { get; set; }
    public bool DisableManualInput { get; set; }
    public bool DisableMouseWheel { get; set; }
    /// <summary>
    /// WriteTrigger is not set in the constructor and starts at the enum's zero value.
    /// </summary>
    public ValueWriteTrigger WriteTrigger { get; set; }
    public bool ConfirmWrite { get; set; }
}
