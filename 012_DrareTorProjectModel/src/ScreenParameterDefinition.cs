/*
 * Declares one screen parameter: its identity, data type, direction, whether it is required, and a
 * default value.
 */
namespace DrareTor.ProjectModel;

public sealed class ScreenParameterDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public HmiVariableType DataType { get; set; } = HmiVariableType.Double;
    public ScreenParameterDirection Direction { get; set; } = ScreenParameterDirection.Input;
    public bool IsRequired { get; set; }
    /// <summary>
    /// The default is kept as text whatever DataType says.
    /// </summary>
    public string DefaultValue { get; set; } = string.Empty;
}
