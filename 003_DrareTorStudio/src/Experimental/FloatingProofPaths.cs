/*
 * Finds the floating proof's settings folder. It walks up from the application's base directory to
 * the first folder that holds the solution file and uses that folder's hidden stage folder.
 * DeveloperMode is true only when the proof flag appears on the command line with exact,
 * case-sensitive spelling.
 */
using System;
using System.IO;
using System.Linq;

namespace DrareTor.Studio.Experimental;

/// <summary>Resolves the isolated settings of the floating-workspace proof beside the parent studio checkout.</summary>
internal static class FloatingProofPaths {
    internal const string Flag = "--floating-workspace-proof";
    internal static bool DeveloperMode => Environment.GetCommandLineArgs().Contains(Flag, StringComparer.Ordinal);

    internal static string SettingsDirectory => ResolveSettingsDirectory(AppContext.BaseDirectory);

    internal static string ResolveSettingsDirectory(string baseDirectory) {
        var directory = new DirectoryInfo(baseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "DrareTor.sln")))
            directory = directory.Parent;
        // Past the drive root, Parent is null and the loop stops; in that case the settings sit
        // under the base directory itself.
        return Path.Combine(directory?.FullName ?? baseDirectory, ".stage2", "floating-proof-settings");
    }
}
