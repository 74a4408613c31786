namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// What the installed CLI is capable of.
/// </summary>
public sealed record CodexCliCapabilities(bool SupportsNoDaemon, string? ProbeError);
