using System.Reflection;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Sets a single property on a <see cref="SceneNode"/> by name, converting a string value to the
/// property's declared type.
/// </summary>
public static class NodePropertyWriter
{
    /// <summary>
    /// False with <paramref name="error"/> set when the property does not exist on the node's kind or
    /// the value cannot be converted to its type. Matching is case-insensitive.
    /// </summary>
    public static bool TryWrite(SceneNode node, string property, string value, out string error)
    {
        error = string.Empty;
        var target = node.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (target is null || !target.CanWrite)
        {
            error = $"Property '{property}' does not exist on node kind '{node.Kind}'.";
            return false;
        }

        var type = Nullable.GetUnderlyingType(target.PropertyType) ?? target.PropertyType;
        try
        {
            var converted = type switch
            {
                _ when type == typeof(string) => (object)value,
                _ when type == typeof(bool) => bool.Parse(value),
                _ when type == typeof(double) => double.Parse(value, System.Globalization.CultureInfo.InvariantCulture),
                _ when type == typeof(int) => int.Parse(value, System.Globalization.CultureInfo.InvariantCulture),
                _ when type.IsEnum => Enum.Parse(type, value, ignoreCase: true),
                _ => null,
            };
            if (converted is null)
            {
                error = $"Property '{property}' has an unsupported type '{target.PropertyType.Name}'.";
                return false;
            }

            target.SetValue(node, converted);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException)
        {
            error = $"Value '{value}' cannot be assigned to property '{property}': {exception.Message}";
            return false;
        }
    }
}
