namespace DrareTor.ProjectModel;

/// <summary>The actions a component instance runs when one of the component's commands is invoked.</summary>
public sealed class ComponentCommandMappingDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public IList<HmiActionDefinition> Actions { get; } = new List<HmiActionDefinition>();
}
