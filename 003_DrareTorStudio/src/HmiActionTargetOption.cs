namespace DrareTor.Studio;

/// <summary>A source or target an HMI condition or action can name: its id and how it is shown.</summary>
public sealed record HmiActionTargetOption(string Id, string DisplayName);
