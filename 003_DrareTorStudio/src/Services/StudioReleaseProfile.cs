/*
 * Reads the build's distribution from the assembly metadata entry "StudioReleaseProfile" and
 * derives preview flags from it. Those flags select the window display name, a separate settings
 * folder under local application data, and an optional message that disables the local Runtime.
 */
using System.IO;
using System.Reflection;

namespace DrareTor.Studio.Services;

internal static class StudioReleaseProfile
{
    /// <summary>
    /// Null when no matching attribute exists, which makes both preview flags false and the build
    /// behave as the regular Studio.
    /// </summary>
    private static string? Distribution => typeof(StudioReleaseProfile).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(value => value.Key == "StudioReleaseProfile")?.Value;

    internal static bool IsStudioOnlyPreview => Distribution == "StudioOnlyPreview";
    internal static bool IsFullPlatformPreview => Distribution == "FullPlatformPreview";
    internal static bool IsPreview => IsStudioOnlyPreview || IsFullPlatformPreview;
    /// <summary>
    /// Split('+')[0] drops build metadata from the informational version, so "2.0.1+abc" becomes
    /// "2.0.1".
    /// </summary>
    internal static string DisplayName => IsPreview
        ? "DrareTor Studio 2.0 Preview " + typeof(StudioReleaseProfile)
            .Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
            .InformationalVersion.Split('+')[0]
        : "DrareTor Studio";
    internal static string SettingsDirectory => ResolveSettingsDirectory(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        IsPreview);

    /// <summary>
    /// Preview builds keep their settings in DrareTor/Studio2Preview instead of DrareTor/Studio, so
    /// the two distributions never share a recovery file.
    /// </summary>
    internal static string ResolveSettingsDirectory(string localApplicationData, bool preview) =>
        Path.Combine(localApplicationData, "DrareTor", preview ? "Studio2Preview" : "Studio");

    /// <summary>
    /// Null means no restriction. The preview text tells the user that this distribution is meant
    /// for design work and that launching the local Runtime is disabled.
    /// </summary>
    internal static string? RuntimeRestriction(bool preview) => preview
        ? "Studio 2.0 Preview предназначена для проектирования. Запуск локального Runtime в этой поставке отключён."
        : null;
}
