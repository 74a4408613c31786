namespace DrareTor.ProjectModel;

/// <summary>A variable local to each instance of a component.</summary>
public sealed class ComponentVariableDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public HmiVariableType DataType { get; set; }
    public string InitialValue { get; set; } = string.Empty;
    public bool Persistent { get; set; }
}
