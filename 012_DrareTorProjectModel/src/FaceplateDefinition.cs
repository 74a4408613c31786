namespace DrareTor.ProjectModel;

/// <summary>A component that is opened on demand to operate an associated component instance.</summary>
public sealed class FaceplateDefinition : ComponentDefinition
{
    public FaceplateDefinition(string id, string name, double viewBoxWidth, double viewBoxHeight)
        : base(id, name, viewBoxWidth, viewBoxHeight)
    {
    }

    public FaceplateOpenMode OpenMode { get; set; }
}
