using System.Net;

namespace DrareTor.Studio.Services;

/// <summary>The answer of a Runtime Agent connection check or certificate discovery.</summary>
public sealed record RuntimeTargetConnectionTestResult(
    bool Success,
    string Message,
    HttpStatusCode? StatusCode = null,
    string? LocalCertificateFingerprint = null,
    bool Reachable = false,
    bool Authenticated = false);
