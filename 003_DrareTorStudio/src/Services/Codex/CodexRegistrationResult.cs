namespace DrareTor.Studio.Services.Codex;

/// <summary>What registering the connector with Codex did.</summary>
public sealed record CodexRegistrationResult(
    bool Success,
    bool Changed,
    string ConfigPath,
    string? Detail,
    string Message);
