/*
 * Checks and resolves the context.<member> expressions of a faceplate against the components whose
 * FaceplateId names it. References gathers these expressions from node string properties, tag
 * bindings, instance parameter bindings and overrides, and event actions. Problems matches each
 * one through Find against the Members of every associated component. Resolve turns the members
 * into concrete values for one placed instance. Members lists parameters first, so lookups find a
 * parameter before a command of the same name.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace DrareTor.ProjectModel;

/// <summary>
/// The interface a faceplate may present: the parameters, binding slots and commands of the components that
/// name it (<see cref="ComponentDefinition.FaceplateId"/>), referred to as <c>context.&lt;member&gt;</c>.
/// </summary>
public static partial class FaceplateContextSemantics
{
    /// <summary>
    /// Find strips this prefix case-insensitively, so "Context." works as well.
    /// </summary>
    public const string Prefix = "context.";

    public enum FaceplateContextIssue
    {
        /// <summary>The faceplate refers to a context member but no component presents it.</summary>
        NoAssociation,
        /// <summary>A presenting component publishes no member of that name.</summary>
        MemberNotFound,
        /// <summary>A command is bound as a value.</summary>
        CommandUsedAsValue,
        /// <summary>A value is raised by an action as a command.</summary>
        ValueUsedAsCommand,
    }

    public static IReadOnlyList<ComponentDefinition> AssociatedComponents(MetaProject project, string faceplateId)
    {
        ArgumentNullException.ThrowIfNull(project);
        // A blank faceplate id yields no components. The id comparison is ordinal and
        // case-sensitive, unlike member lookups.
        if (string.IsNullOrWhiteSpace(faceplateId))
            return Array.Empty<ComponentDefinition>();
        return project.Components
            .Where(component => string.Equals(component.FaceplateId, faceplateId, StringComparison.Ordinal))
            .ToArray();
    }

    /// <summary>Parameters (binding slots as data) followed by commands.</summary>
    public static IReadOnlyList<FaceplateContextMember> Members(ComponentDefinition component)
    {
        ArgumentNullException.ThrowIfNull(component);
        var members = new List<FaceplateContextMember>();
        // Bindable parameters become Data members and the rest Parameter members. The type text is
        // the name of the parameter's value type, and a blank display name falls back to the
        // parameter name.
        foreach (var parameter in component.Parameters)
            members.Add(new FaceplateContextMember(
                parameter.Name,
                string.IsNullOrWhiteSpace(parameter.DisplayName) ? parameter.Name : parameter.DisplayName,
                ComponentParameterSemantics.IsBindable(parameter) ? FaceplateContextMemberKind.Data : FaceplateContextMemberKind.Parameter,
                parameter.ValueType.ToString()));
        // Commands follow the parameters and take "Command" as their type text.
        foreach (var command in component.Commands)
            members.Add(new FaceplateContextMember(
                command.Name,
                string.IsNullOrWhiteSpace(command.DisplayName) ? command.Name : command.DisplayName,
                FaceplateContextMemberKind.Command,
                nameof(FaceplateContextMemberKind.Command)));
        return members;
    }

    public static FaceplateContextMember? Find(ComponentDefinition component, string? name)
    {
        ArgumentNullException.ThrowIfNull(component);
        if (string.IsNullOrWhiteSpace(name))
            return null;
        // The name is trimmed and its prefix removed, so " Context.Speed " finds a member named
        // speed. The first match in Members order wins.
        var member = name.Trim();
        if (member.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            member = member[Prefix.Length..];
        return Members(component).FirstOrDefault(candidate =>
            string.Equals(candidate.Name, member, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For example, Speed (a data member) and Start (a command) give "Speed (data), Start
    /// (command)"; no members give "nothing".
    /// </summary>
    public static string Describe(IEnumerable<FaceplateContextMember> members)
    {
        var described = members
            .Select(member => $"{member.Name} ({member.Kind.ToString().ToLowerInvariant()})")
            .ToArray();
        return described.Length == 0 ? "nothing" : string.Join(", ", described);
    }

    /// <summary>Every <c>context.&lt;member&gt;</c> expression in the faceplate's node properties, bindings and actions.</summary>
    public static IReadOnlyList<FaceplateContextReference> References(FaceplateDefinition faceplate)
    {
        ArgumentNullException.ThrowIfNull(faceplate);
        var references = new List<FaceplateContextReference>();
        foreach (var node in faceplate.Nodes)
        {
            // Every public, readable, non-indexed string property of the node's runtime type is
            // scanned, so string properties of derived node types are covered without listing
            // them.
            foreach (var property in node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.PropertyType != typeof(string) || !property.CanRead || property.GetIndexParameters().Length != 0)
                    continue;
                // A null property value is ignored by Add.
                Add(node.Id, property.Name, property.GetValue(node) as string, null);
            }
            foreach (var binding in node.PropertyBindings)
                Add(node.Id, binding.TargetProperty, binding.SourceTagId, null);
            if (node is ComponentInstanceNode instance)
            {
                foreach (var (parameter, value) in instance.ParameterBindings)
                    Add(node.Id, "ParameterBindings." + parameter, value, null);
                foreach (var (parameter, value) in instance.Overrides)
                    Add(node.Id, "Overrides." + parameter, value, null);
            }
            // Only action references carry an action type, which is how Problems tells a raised
            // command from a value. The label is the event type and group id.
            foreach (var handler in node.EventHandlers)
                foreach (var group in handler.Groups)
                    foreach (var action in group.Actions)
                        Add(node.Id, $"{handler.EventType}.{group.Id}", action.Target, action.ActionType);
        }
        return references;

        void Add(string nodeId, string property, string? expression, HmiActionType? action)
        {
            // The pattern must match the whole expression apart from surrounding whitespace, so
            // "context.Speed + 1" is not recorded. The match ignores case, and group 1 is the
            // member name.
            var match = expression is null ? null : ContextPattern().Match(expression);
            if (match is { Success: true })
                references.Add(new FaceplateContextReference(nodeId, property, expression!.Trim(), match.Groups[1].Value, action));
        }
    }

    public static IReadOnlyList<FaceplateContextProblem> Problems(MetaProject project, FaceplateDefinition faceplate)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(faceplate);
        // Without references there are no problems, even if no component presents the faceplate.
        var references = References(faceplate);
        if (references.Count == 0)
            return Array.Empty<FaceplateContextProblem>();
        var components = AssociatedComponents(project, faceplate.Id);
        // Every reference gets a NoAssociation problem with no component attached.
        if (components.Count == 0)
            return references
                .Select(reference => new FaceplateContextProblem(FaceplateContextIssue.NoAssociation, reference, null))
                .ToArray();

        var problems = new List<FaceplateContextProblem>();
        // Each reference is checked against each component, so one reference can produce one
        // problem per component.
        foreach (var component in components)
        {
            foreach (var reference in references)
            {
                var member = Find(component, reference.Member);
                // A missing member is MemberNotFound, a non-action reference to a command is
                // CommandUsedAsValue, and an action reference to a parameter or data member is
                // ValueUsedAsCommand. Example: an action whose target is context.Speed, with Speed
                // a parameter, gives ValueUsedAsCommand.
                FaceplateContextIssue? issue = member is null
                    ? FaceplateContextIssue.MemberNotFound
                    : reference.Action is null && member.Kind == FaceplateContextMemberKind.Command
                        ? FaceplateContextIssue.CommandUsedAsValue
                        : reference.Action is not null && member.Kind != FaceplateContextMemberKind.Command
                            ? FaceplateContextIssue.ValueUsedAsCommand
                            : null;
                if (issue is { } found)
                    problems.Add(new FaceplateContextProblem(found, reference, component));
            }
        }
        return problems;
    }

    /// <summary>
    /// What each member stands for on one instance: a binding slot its bound tag (else its value), a parameter
    /// its override or default, a command the forward target <c>instanceId.Command</c>.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Resolve(ComponentDefinition component, ComponentInstanceNode instance)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(instance);
        // The keys ignore case, and later writes replace earlier ones, so a command with a
        // parameter's name overwrites that parameter's entry.
        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in component.Parameters)
        {
            // A bound tag is used only for a bindable parameter with a non-blank binding. Anything
            // else falls back to the instance override, then to the parameter default.
            if (ComponentParameterSemantics.IsBindable(parameter)
                && instance.ParameterBindings.TryGetValue(parameter.Name, out var binding)
                && !string.IsNullOrWhiteSpace(binding))
                resolved[parameter.Name] = binding;
            else
                resolved[parameter.Name] = instance.Overrides.TryGetValue(parameter.Name, out var value)
                    ? value
                    : parameter.DefaultValue;
        }
        // For example, instance pump1 with command Start gives "pump1.Start", the form
        // ParseForwardTarget splits at its last dot.
        foreach (var command in component.Commands)
            resolved[command.Name] = $"{instance.Id}.{command.Name}";
        return resolved;
    }

    /// <summary>
    /// The member name starts with a letter or '_' and goes on with letters, digits, '_' or '-'.
    /// Unlike command names, its length is not capped.
    /// </summary>
    [GeneratedRegex(@"^\s*context\.([A-Za-z_][A-Za-z0-9_-]*)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ContextPattern();
}
