using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>Checks the values of HMI (local) variables as the editors and imports take them in.</summary>
public static class LocalVariableWorkbookService
{
    /// <summary>
    /// True when <paramref name="initialValue"/> is empty (the type's default) or converts to <paramref name="type"/>;
    /// otherwise <paramref name="error"/> says why not.
    /// </summary>
    public static bool TryValidateInitial(HmiVariableType type, string? initialValue, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrEmpty(initialValue)
            || ValueConversionSemantics.TryConvert(initialValue, type, out _, out _))
            return true;
        error = LocalizationService.Get("VariableInitialInvalid", initialValue, LocalizationService.Get($"HmiType{type}"));
        return false;
    }
}
