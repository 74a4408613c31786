/*
 * Holds one named color as two settable strings; the constructor stores both as given.
 */
namespace DrareTor.ProjectModel;

public sealed class ProjectColorDefinition
{
    public ProjectColorDefinition(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; set; }
    public string Value { get; set; }
}
