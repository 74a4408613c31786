/*
 * Names the project format versions, "0.1" through the current "1.0", and tells whether a given
 * version string is one of them.
 */
namespace DrareTor.ProjectModel;

public static class ProjectSchema
{
    public const string CurrentVersion = "1.0";
    public const string Version0_9 = "0.9";
    public const string Version0_8 = "0.8";
    public const string Version0_7 = "0.7";
    public const string Version0_6 = "0.6";
    public const string Version0_5 = "0.5";
    public const string Version0_4 = "0.4";
    public const string Version0_3 = "0.3";
    public const string Version0_2 = "0.2";
    public const string Version0_1 = "0.1";

    /// <summary>
    /// Uses an exact string match against the ten constants, so "1" or " 1.0" is rejected and null
    /// yields false.
    /// </summary>
    public static bool IsSupported(string version) => version is
        Version0_1 or Version0_2 or Version0_3
        or Version0_4 or Version0_5 or Version0_6 or Version0_7
        or Version0_8 or Version0_9 or CurrentVersion;
}
