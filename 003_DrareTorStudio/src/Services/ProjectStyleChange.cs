namespace DrareTor.Studio.Services;

/// <summary>One style setting (or palette colour) a style import would change: its current and incoming values.</summary>
public sealed record ProjectStyleChange(string Key, string CurrentValue, string IncomingValue, bool IsSelected = true);
