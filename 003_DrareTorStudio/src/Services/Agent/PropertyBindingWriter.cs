using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Static binding mutations for agent tools: a binding replaces any existing binding on the same
/// target property, compared case-insensitively.
/// </summary>
internal static class PropertyBindingWriter
{
    internal static void UpsertBinding(SceneNode node, PropertyBindingDefinition binding)
    {
        foreach (var existing in node.PropertyBindings
                     .Where(item => string.Equals(item.TargetProperty, binding.TargetProperty, StringComparison.OrdinalIgnoreCase))
                     .ToArray())
        {
            node.PropertyBindings.Remove(existing);
        }

        node.PropertyBindings.Add(binding);
    }
}
