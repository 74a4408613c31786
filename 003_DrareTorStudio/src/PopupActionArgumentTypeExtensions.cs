using DrareTor.ProjectModel;

namespace DrareTor.Studio;

internal static class PopupActionArgumentTypeExtensions
{
    public static HmiActionArgumentType ToArgumentType(this HmiVariableType type) => type switch
    {
        HmiVariableType.Number => HmiActionArgumentType.Number,
        HmiVariableType.Boolean => HmiActionArgumentType.Boolean,
        HmiVariableType.String => HmiActionArgumentType.String,
        _ => HmiActionArgumentType.Source,
    };
}
