namespace DrareTor.Runtime.Core;

/// <summary>
/// Result of a tag write attempt.
/// </summary>
public sealed record TagWriteStatus(bool Success, DateTimeOffset TimestampUtc, string? User, object? RequestedValue, string? Message);
