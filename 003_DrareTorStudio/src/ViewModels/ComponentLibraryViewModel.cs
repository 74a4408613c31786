/*
 * Holds the row types that copy component definitions (parameters, variables and ports) into
 * editable rows, plus small records for canvas sizes and option lists. Only ComponentParameterRow
 * raises change notifications, through SetProperty, and it turns null strings into empty ones.
 * Each FromDefinition copies the source values once, so later edits to a row are not written back
 * to its definition.
 */
using DrareTor.ProjectModel;
using DrareTor.Studio.Infrastructure;

namespace DrareTor.Studio.ViewModels;

public sealed record CanvasSizeChange(double Width, double Height);

public sealed record LibraryDefinitionOption(string Id, string Name);

public sealed record LibraryEnumOption<T>(T Value, string DisplayName);

public sealed class ComponentParameterRow : ObservableObject
{
    private string _name = string.Empty;
    private string _displayName = string.Empty;
    private string _description = string.Empty;
    private string _targetPaths = string.Empty;
    private string _usageToolTip = string.Empty;
    private int _usageCount;

    public string Name
    {
        get => _name;
        // A null value is stored as an empty string, so Name is never null; the other notifying
        // string properties follow the same rule.
        set => SetProperty(ref _name, value ?? string.Empty);
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value ?? string.Empty);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value ?? string.Empty);
    }

    /// <summary>
    /// These four are plain auto-properties, so setting them from code raises no change
    /// notification to a bound view.
    /// </summary>
    public ComponentParameterType ValueType { get; set; }
    public ComponentParameterDirection Direction { get; set; }
    public string DefaultValue { get; set; } = string.Empty;
    public bool IsRequired { get; set; }

    public string TargetPaths
    {
        get => _targetPaths;
        set => SetProperty(ref _targetPaths, value ?? string.Empty);
    }

    public string UsageToolTip
    {
        get => _usageToolTip;
        set => SetProperty(ref _usageToolTip, value ?? string.Empty);
    }

    public int UsageCount
    {
        get => _usageCount;
        set
        {
            // SetProperty returns true only when the value really changed. That is why IsConnected
            // is raised here: a change from 0 to 3 turns it from false to true.
            if (SetProperty(ref _usageCount, value))
            {
                OnPropertyChanged(nameof(IsConnected));
            }
        }
    }

    /// <summary>
    /// This value has no backing field, so its bindings refresh only through the notification in
    /// the UsageCount setter.
    /// </summary>
    public bool IsConnected => UsageCount > 0;

    /// <summary>
    /// Target paths added later, kept apart from the editable target path text.
    /// Compared without regard to case.
    /// </summary>
    internal HashSet<string> DynamicTargetPaths { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The parameter name the target paths are bound to; starts out as the
    /// definition's name.
    /// </summary>
    internal string LinkedName { get; set; } = string.Empty;

    /// <summary>
    /// Name and LinkedName both start as the definition's name. Targets are joined with "; ", so
    /// targets A and B become "A; B". DynamicTargetPaths starts empty.
    /// </summary>
    public static ComponentParameterRow FromDefinition(ComponentParameterDefinition source) => new()
    {
        Name = source.Name,
        LinkedName = source.Name,
        DisplayName = source.DisplayName,
        Description = source.Description,
        ValueType = source.ValueType,
        Direction = source.Direction,
        DefaultValue = source.DefaultValue,
        IsRequired = source.IsRequired,
        TargetPaths = string.Join("; ", source.Targets)
    };
}

/// <summary>
/// These are plain property bags with no change notification, so a view bound to them does not see
/// changes made from code.
/// </summary>
public sealed class ComponentVariableRow
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public HmiVariableType DataType { get; set; }
    public string InitialValue { get; set; } = string.Empty;
    public bool Persistent { get; set; }

    public static ComponentVariableRow FromDefinition(ComponentVariableDefinition source) => new()
    {
        Name = source.Name,
        DisplayName = source.DisplayName,
        Description = source.Description,
        DataType = source.DataType,
        InitialValue = source.InitialValue,
        Persistent = source.Persistent
    };
}

public sealed class ComponentPortRow
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ComponentPortKind Kind { get; set; }
    public ComponentPortDirection Direction { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Angle { get; set; }

    /// <summary>
    /// The port's position and angle are copied from the definition unchanged.
    /// </summary>
    public static ComponentPortRow FromDefinition(ComponentPortDefinition source) => new()
    {
        Id = source.Id,
        DisplayName = source.DisplayName,
        Description = source.Description,
        Kind = source.Kind,
        Direction = source.Direction,
        X = source.X,
        Y = source.Y,
        Angle = source.Angle
    };
}
