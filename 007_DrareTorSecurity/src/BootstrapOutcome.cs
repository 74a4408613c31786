namespace DrareTor.Security;

/// <summary>
/// How the user store started: loaded, provisioned with a bootstrap administrator
/// (<paramref name="UserName"/>, <paramref name="Password"/>), or found corrupt
/// (<paramref name="Error"/>).
/// </summary>
public sealed record BootstrapOutcome(
    SecurityStoreState State,
    string? UserName,
    string? Password,
    string? Error);
