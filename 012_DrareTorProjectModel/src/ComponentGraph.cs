/*
 * Walks the component nesting graph, where an edge runs from a component definition to each
 * definition referenced by a ComponentInstanceNode among its nodes. Direct resolves one level
 * through IndustrialComponentLibrary.Find, Transitive repeats that breadth-first, FindCycle
 * searches depth-first for a reference loop, and Uses scans screens and components for instances
 * of a given definition. Ids are compared ordinally and sorted before walking, so results come out
 * in a stable order. ComponentParameterSemantics adds two parameter questions: whether a parameter
 * targets a binding, and lookup by name.
 */
namespace DrareTor.ProjectModel;

public static class ComponentGraph
{
    /// <summary>
    /// OwnerType is "screen" or "component" as set by Uses; OwnerId names the owning screen or
    /// component and InstanceId the instance node inside it.
    /// </summary>
    public sealed record ComponentUse(string OwnerType, string OwnerId, string InstanceId);

    public static IReadOnlyList<ComponentDefinition> Direct(MetaProject project, ComponentDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(definition);
        // Blank ids are dropped, duplicates collapsed and the rest sorted ordinally before lookup;
        // ids that Find cannot resolve are left out of the result.
        return instanceIds(definition).Select(id => IndustrialComponentLibrary.Find(project, id)).Where(item => item is not null).Select(item => item!).ToArray();
        IEnumerable<string> instanceIds(ComponentDefinition source) => source.Nodes.OfType<ComponentInstanceNode>()
            .Select(instance => instance.DefinitionId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal);
    }

    public static IReadOnlyList<string> Transitive(MetaProject project, string componentId)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The start id is pre-marked visited but not added to result, so it appears in the output
        // only when some descendant refers back to it; because visited already holds it, it is not
        // walked a second time, which keeps a loop from repeating.
        var result = new SortedSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        queue.Enqueue(componentId);
        var visited = new HashSet<string>(StringComparer.Ordinal) { componentId };
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            var definition = IndustrialComponentLibrary.Find(project, id);
            if (definition is null) continue;
            foreach (var child in Direct(project, definition))
            {
                if (result.Add(child.Id) && visited.Add(child.Id)) queue.Enqueue(child.Id);
            }
        }
        return result.ToArray();
    }

    public static IReadOnlyList<string>? FindCycle(MetaProject project, string componentId)
    {
        ArgumentNullException.ThrowIfNull(project);
        return FindCycle(componentId, id => IndustrialComponentLibrary.Find(project, id));
    }

    /// <summary>
    /// Depth-first search in which onPath holds the ids on the current branch; meeting one of them
    /// again means a loop.
    /// </summary>
    public static IReadOnlyList<string>? FindCycle(string componentId, Func<string, ComponentDefinition?> find)
    {
        ArgumentNullException.ThrowIfNull(find);
        // A blank start id returns null, the same answer as no cycle.
        if (string.IsNullOrWhiteSpace(componentId)) return null;
        var path = new List<string>();
        var onPath = new HashSet<string>(StringComparer.Ordinal);

        bool Walk(string id)
        {
            // On a repeat, the id is appended once more and true unwinds every Walk without
            // popping, so path keeps the whole branch: with A holding B, B holding C and C holding
            // B, the result is [A, B, C, B].
            if (!onPath.Add(id))
            {
                path.Add(id);
                return true;
            }
            path.Add(id);
            var definition = find(id);
            // An id that find cannot resolve is treated as a leaf.
            if (definition is not null)
            {
                var ids = definition.Nodes.OfType<ComponentInstanceNode>()
                    .Select(instance => instance.DefinitionId)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(item => item, StringComparer.Ordinal);
                foreach (var childId in ids)
                    if (Walk(childId)) return true;
            }
            // Backtracking removes the id, so a component reached through two separate branches
            // without a loop is not reported as a cycle.
            path.RemoveAt(path.Count - 1);
            onPath.Remove(id);
            return false;
        }

        return Walk(componentId) ? path.ToArray() : null;
    }

    public static IReadOnlyList<ComponentUse> Uses(MetaProject project, string componentId)
    {
        ArgumentNullException.ThrowIfNull(project);
        var result = new List<ComponentUse>();
        // Screens come before components, each ordered by id and then by instance id; DefinitionId
        // must match exactly and case-sensitively.
        foreach (var screen in project.Screens.OrderBy(item => item.Id, StringComparer.Ordinal))
            foreach (var instance in screen.Nodes.OfType<ComponentInstanceNode>().Where(item => string.Equals(item.DefinitionId, componentId, StringComparison.Ordinal)).OrderBy(item => item.Id, StringComparer.Ordinal))
                result.Add(new ComponentUse("screen", screen.Id, instance.Id));
        foreach (var component in project.Components.OrderBy(item => item.Id, StringComparer.Ordinal))
            foreach (var instance in component.Nodes.OfType<ComponentInstanceNode>().Where(item => string.Equals(item.DefinitionId, componentId, StringComparison.Ordinal)).OrderBy(item => item.Id, StringComparer.Ordinal))
                result.Add(new ComponentUse("component", component.Id, instance.Id));
        return result;
    }

    /// <summary>
    /// Counts uses on screens and inside other components alike.
    /// </summary>
    public static int InstanceCount(MetaProject project, string componentId) => Uses(project, componentId).Count;
}

public static class ComponentParameterSemantics
{
    public static bool IsBindable(ComponentParameterDefinition parameter)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        // A parameter is bindable when any of its targets ends in "Binding" in any letter case,
        // for example "ValueBinding" or "textbinding".
        return parameter.Targets.Any(target => target.EndsWith("Binding", StringComparison.OrdinalIgnoreCase));
    }

    public static ComponentParameterDefinition? Find(ComponentDefinition definition, string name)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Names match case-insensitively and the first match in list order wins, so of "Speed" and
        // "speed" only the earlier one is ever returned.
        return definition.Parameters.FirstOrDefault(parameter => string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
