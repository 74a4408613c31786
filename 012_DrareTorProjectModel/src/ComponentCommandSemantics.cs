using System.Text.RegularExpressions;

namespace DrareTor.ProjectModel;

/// <summary>
/// Names of component commands and the two forms of a command target: a bare command name raised inside
/// the component, or <c>instanceId.Command</c> (optionally prefixed <c>forward:</c>) forwarding to a nested instance.
/// </summary>
public static partial class ComponentCommandSemantics
{
    private const string ForwardPrefix = "forward:";

    /// <summary>A command name starts with a letter or '_', continues with letters, digits, '_' or '-', and is at most 64 characters.</summary>
    public static bool IsValidName(string? name)
        => !string.IsNullOrEmpty(name) && CommandNamePattern().IsMatch(name);

    public static ComponentCommandDefinition? Find(ComponentDefinition definition, string? name)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return definition.Commands.FirstOrDefault(command =>
            string.Equals(command.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Splits <c>instanceId.Command</c>; null when the target is a bare command name or malformed.</summary>
    public static (string InstanceId, string CommandName)? ParseForwardTarget(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return null;
        var text = target.Trim();
        if (text.StartsWith(ForwardPrefix, StringComparison.OrdinalIgnoreCase))
            text = text[ForwardPrefix.Length..];
        var separator = text.LastIndexOf('.');
        if (separator <= 0 || separator == text.Length - 1)
            return null;
        var instanceId = text[..separator];
        var commandName = text[(separator + 1)..];
        return IsValidName(commandName) ? (instanceId, commandName) : null;
    }

    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_-]{0,63}$")]
    private static partial Regex CommandNamePattern();
}
