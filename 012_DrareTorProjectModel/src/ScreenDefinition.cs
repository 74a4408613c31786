/*
 * Defines one screen: its identity and folder, design size and grid, background and border
 * styling, and the lists of layers, nodes, connections, variables, event handlers and parameters
 * that make it up. Every collection, the editor workspace and the popup options are created with
 * the screen and cannot be replaced, only edited.
 */
namespace DrareTor.ProjectModel;

public sealed class ScreenDefinition
{
    /// <summary>
    /// Only id and name are checked; the design size is stored as given. Each new screen starts
    /// with one layer whose id is "default".
    /// </summary>
    public ScreenDefinition(string id, string name, double designWidth, double designHeight)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Id = id;
        Name = name;
        DesignWidth = designWidth;
        DesignHeight = designHeight;
        Layers.Add(new ScreenLayerDefinition("default", "Default"));
    }

    public string Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; } = string.Empty;

    public string? FolderId { get; set; }

    public ScreenKind Kind { get; set; } = ScreenKind.Standard;

    public double DesignWidth { get; set; }

    public double DesignHeight { get; set; }

    public double GridSize { get; set; } = 10;

    public ScreenEditorWorkspace EditorWorkspace { get; } = new();

    public string BackgroundColor { get; set; } = "#15212A";

    public string? GradientStart { get; set; }

    public string? GradientEnd { get; set; }

    public double GradientAngle { get; set; } = 90;

    public string BorderColor { get; set; } = "#3D4A5D";

    public double BorderWidth { get; set; }

    public double CornerRadius { get; set; }

    public IList<ScreenLayerDefinition> Layers { get; } = new List<ScreenLayerDefinition>();

    public IList<SceneNode> Nodes { get; } = new List<SceneNode>();

    public IList<ProcessConnectionDefinition> Connections { get; } =
        new List<ProcessConnectionDefinition>();

    public IList<HmiVariableDefinition> HmiVariables { get; } =
        new List<HmiVariableDefinition>();

    public IList<HmiEventHandlerDefinition> EventHandlers { get; } =
        new List<HmiEventHandlerDefinition>();

    public PopupScreenOptions PopupOptions { get; } = new();

    public IList<ScreenParameterDefinition> Parameters { get; } =
        new List<ScreenParameterDefinition>();

    /// <summary>
    /// Linear scan with case-sensitive ordinal comparison; with duplicate ids the first node in
    /// list order wins, and no match yields null.
    /// </summary>
    public SceneNode? FindNode(string? id) =>
        Nodes.FirstOrDefault(node => string.Equals(node.Id, id, StringComparison.Ordinal));
}
