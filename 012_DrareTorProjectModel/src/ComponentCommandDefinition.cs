/*
 * Holds one component command: the constructor rejects a null, empty or whitespace name and
 * defaults the display name to it; the other members are settable data with empty or default
 * values.
 */
namespace DrareTor.ProjectModel;

/// <summary>A command a component exposes; each instance maps it to actions.</summary>
public sealed class ComponentCommandDefinition
{
    public ComponentCommandDefinition(string name, string? displayName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        // Only null falls back to the name; an empty display name passed in is kept.
        DisplayName = displayName ?? name;
    }

    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; } = string.Empty;
    public ComponentCommandKind Kind { get; set; }
    public bool IsRequired { get; set; }
    public ComponentCommandConfirmation Confirmation { get; set; }
    public string AuthorizationRole { get; set; } = string.Empty;
}
