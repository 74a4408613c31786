/*
 * Decides whether the Fluid shell preview is on and where its settings are stored. The pure
 * Resolve methods take all inputs as parameters, and the properties feed them the live process
 * values. An installed preview uses the release profile's settings folder. Otherwise the code
 * walks up to the folder holding DrareTor.sln and uses a ".stage2" subfolder there.
 */
using DrareTor.Studio.Services;
using System;
using System.IO;
using System.Linq;

namespace DrareTor.Studio.Experimental;

/// <summary>Resolves the isolated Fluid preview state beside the parent studio checkout.</summary>
internal static class FluidShellPaths {
    internal const string Flag = "--fluid-shell-preview";
    internal const string ClassicFlag = "--classic-shell";
    internal static bool Enabled => ResolveEnabled(StudioReleaseProfile.IsPreview, Environment.GetCommandLineArgs());

    /// <summary>
    /// An explicit Flag always wins; without it, an installed preview is on unless ClassicFlag is
    /// present. Example: with both flags passed to a preview, the result is true. Matching is exact
    /// and case-sensitive.
    /// </summary>
    internal static bool ResolveEnabled(bool installedPreview,
                                        System.Collections.Generic.IEnumerable<string> arguments) =>
        arguments.Contains(Flag, StringComparer.Ordinal)
        || (installedPreview && !arguments.Contains(ClassicFlag, StringComparer.Ordinal));

    internal static string SettingsDirectory =>
        ResolveSettingsDirectory(AppContext.BaseDirectory,
                                 Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 StudioReleaseProfile.IsPreview,
                                 Environment.GetEnvironmentVariable("DRARETOR_FLUID_PROFILE"));

    internal static string ResolveSettingsDirectory(string baseDirectory, string localApplicationData,
                                                    bool installedPreview, string? profile) {
        if (installedPreview) return StudioReleaseProfile.ResolveSettingsDirectory(localApplicationData, true);
        var directory = new DirectoryInfo(baseDirectory);
        // Climbs parent folders until one contains the solution file or the root is passed.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "DrareTor.sln")))
            directory = directory.Parent;
        // Outside a source checkout the installed-preview location is used.
        if (directory is null) return StudioReleaseProfile.ResolveSettingsDirectory(localApplicationData, true);
        // The profile is accepted only if it is non-empty, at most 64 characters, and made of
        // ASCII letters, digits or hyphens. Example: "alt-2" gives "studio-settings-alt-2", but
        // "alt_2" falls back to "studio-settings", so no path separator or dot can enter the
        // folder name.
        var suffix = string.IsNullOrEmpty(profile) || profile.Length > 64
            || !profile.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')
            ? "studio-settings" : "studio-settings-" + profile;
        return Path.Combine(directory.FullName, ".stage2", suffix);
    }
}
