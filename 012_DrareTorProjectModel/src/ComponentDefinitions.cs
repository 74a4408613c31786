/*
 * Holds the editable data model of a reusable component: its identity, library placement, view-box
 * size, background and border styling, and the lists of parameters, local variables, ports, scene
 * nodes, commands and port orientation rules. Only the constructors check input; every property
 * can be reassigned afterward, and the list properties are fixed instances that callers fill in
 * place.
 */
namespace DrareTor.ProjectModel;

public class ComponentDefinition
{
    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace id or name; the view-box dimensions
    /// are stored without checks, so zero or negative sizes pass through.
    /// </summary>
    public ComponentDefinition(string id, string name, double viewBoxWidth, double viewBoxHeight)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Id = id;
        Name = name;
        ViewBoxWidth = viewBoxWidth;
        ViewBoxHeight = viewBoxHeight;
    }
    public string Id { get; set; }
    public string Name { get; set; }
    public ComponentLibraryOrigin LibraryOrigin { get; set; }
    public string? FolderId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string Revision { get; set; } = "1.0";
    public double ViewBoxWidth { get; set; }
    public double ViewBoxHeight { get; set; }
    public ComponentResizeMode ResizeMode { get; set; }
    public bool IsBackgroundTransparent { get; set; } = true;
    public string? GradientStart { get; set; }
    public string? GradientEnd { get; set; }
    public double GradientAngle { get; set; } = 90;
    public string BackgroundColor { get; set; } = "#15212A";
    public string? BorderColor { get; set; } = "#3D4A5D";
    public double BorderWidth { get; set; }
    public double CornerRadius { get; set; }
    public bool ClipToBounds { get; set; } = true;
    public string? FaceplateId { get; set; }
    /// <summary>
    /// These lists are get-only, so callers add and remove items on the existing instances rather
    /// than replacing them; ComponentGraph reads Nodes to find ComponentInstanceNode children.
    /// </summary>
    public IList<ComponentParameterDefinition> Parameters { get; } = new List<ComponentParameterDefinition>();
    public IList<ComponentVariableDefinition> LocalVariables { get; } = new List<ComponentVariableDefinition>();
    public IList<ComponentPortDefinition> Ports { get; } = new List<ComponentPortDefinition>();
    public IList<SceneNode> Nodes { get; } = new List<SceneNode>();
    public IList<ComponentCommandDefinition> Commands { get; } = new List<ComponentCommandDefinition>();
    public IList<ComponentPortOrientationRule> PortOrientationRules { get; } = new List<ComponentPortOrientationRule>();
}

public sealed class ComponentPortOrientationRule
{
    /// <summary>
    /// The parameterless constructor leaves Parameter and Value empty and every number zero; the
    /// three-argument one sets neither CenterX nor CenterY, so both stay zero.
    /// </summary>
    public ComponentPortOrientationRule() { }
    public ComponentPortOrientationRule(string parameter, string value, double rotation)
    {
        Parameter = parameter;
        Value = value;
        Rotation = rotation;
    }

    public string Parameter { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public double Rotation { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }
}

public sealed class ComponentParameterDefinition
{
    /// <summary>
    /// Name must not be null or whitespace; a null defaultValue becomes an empty string, and a null
    /// or whitespace target is skipped, leaving Targets empty.
    /// </summary>
    public ComponentParameterDefinition(string name, string target, string defaultValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        DefaultValue = defaultValue ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(target)) Targets.Add(target);
    }

    public string Name { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ComponentParameterType ValueType { get; set; }
    public ComponentParameterDirection Direction { get; set; }
    public IList<string> Targets { get; } = new List<string>();
    /// <summary>
    /// Target is a single-value view over Targets: reading returns the first entry or an empty
    /// string, while writing clears the whole list and then adds the value only if it is not
    /// whitespace, so setting "Text" on a list of two targets leaves just one entry, "Text".
    /// </summary>
    public string Target { get => Targets.FirstOrDefault() ?? string.Empty; set { Targets.Clear(); if (!string.IsNullOrWhiteSpace(value)) Targets.Add(value); } }
    public string DefaultValue { get; set; }
    public bool IsRequired { get; set; }
}
