/*
 * Defines one routed UI command, "Dock panel", for docking workspace panels.
 */
using System.Windows.Input;

namespace DrareTor.Studio.Services;

public static class WorkspaceCommands
{
    public static RoutedUICommand Dock { get; } =
        new("Dock panel", "DockPanel", typeof(WorkspaceCommands));
}
