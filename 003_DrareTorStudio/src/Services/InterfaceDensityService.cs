/*
 * Switches application-wide sizing between a compact and a regular set by overwriting five shared
 * resource keys, so elements that use them as dynamic resources update in place.
 */
using System.Windows;

namespace DrareTor.Studio.Services;

/// <summary>Writes the spacing resources of the chosen <see cref="StudioInterfaceDensity"/> into the application resources.</summary>
public static class InterfaceDensityService
{
    public static void Apply(StudioInterfaceDensity density)
    {
        var application = Application.Current;
        // With no current WPF application there are no resources to write.
        if (application is null) return;
        // Every density other than Compact gets the regular values.
        var compact = density == StudioInterfaceDensity.Compact;
        var resources = application.Resources;
        resources["ControlHeight"] = compact ? 24d : 30d;
        resources["ControlPadding"] = compact ? new Thickness(6, 2, 6, 2) : new Thickness(10, 5, 10, 5);
        resources["ListItemPadding"] = compact ? new Thickness(4, 1, 4, 1) : new Thickness(6, 4, 6, 4);
        resources["PanelPadding"] = compact ? new Thickness(6) : new Thickness(10);
        resources["InterfaceFontSize"] = compact ? 12d : 13d;
    }
}
