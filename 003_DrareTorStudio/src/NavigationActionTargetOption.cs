namespace DrareTor.Studio;

/// <summary>
/// Record describing navigation action targets.
/// </summary>
/// <param name="Id">The target identifier.</param>
/// <param name="Name">The human friendly display name of the target.</param>
public sealed record NavigationActionTargetOption(string Id, string Name);
