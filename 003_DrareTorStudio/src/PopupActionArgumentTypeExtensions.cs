/*
 * Converts a variable type into the matching action argument type.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio;

internal static class PopupActionArgumentTypeExtensions
{
    /// <summary>
    /// Any type other than Integer, Double or Boolean falls back to String.
    /// </summary>
    public static HmiActionArgumentType ToArgumentType(this HmiVariableType type) => type switch
    {
        HmiVariableType.Integer => HmiActionArgumentType.Integer,
        HmiVariableType.Double => HmiActionArgumentType.Double,
        HmiVariableType.Boolean => HmiActionArgumentType.Boolean,
        _ => HmiActionArgumentType.String,
    };
}
