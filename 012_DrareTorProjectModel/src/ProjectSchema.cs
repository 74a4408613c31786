namespace DrareTor.ProjectModel;

public static class ProjectSchema
{
    public const string CurrentVersion = "1.0";
    public const string PreviousVersion = "0.9";
    public const string EarlierPreviousVersion = "0.8";
    public const string OlderVersion = "0.7";
    public const string PriorVersion = "0.6";
    public const string LegacyVersion = "0.5";
    public const string EarlierLegacyVersion = "0.4";
    public const string OldestVersion = "0.3";
    public const string EarlierVersion = "0.2";
    public const string EarliestVersion = "0.1";

    public static bool IsSupported(string version) => version is
        EarliestVersion or EarlierVersion or OldestVersion
        or EarlierLegacyVersion or LegacyVersion or PriorVersion or OlderVersion
        or EarlierPreviousVersion or PreviousVersion or CurrentVersion;
}
