/*
 * Immutable records that carry the results of a runtime preview health check, a start attempt and
 * a process diagnostics snapshot.
 */
using System.Security.Cryptography;
using DrareTor.ProjectModel;
using DrareTor.Runtime.Core;

namespace DrareTor.Studio.Services;

public sealed record RuntimeHealthSnapshot(
    string Status,
    string ProjectId,
    string PackageSha256,
    int ProcessId);

/// <summary>
/// Health defaults to null, so a result can report a state and message without any snapshot data.
/// </summary>
public sealed record RuntimeHealthCheckResult(
    RuntimePreviewState State,
    string Message,
    RuntimeHealthSnapshot? Health = null);

/// <summary>
/// State defaults to Error, so a successful start must set State explicitly or it will still read
/// as Error.
/// </summary>
public sealed record RuntimeStartResult(
    bool Success,
    int? ProcessId,
    string Message,
    string? Url = null,
    string? ContentSha256 = null,
    RuntimePreviewState State = RuntimePreviewState.Error);

public sealed record RuntimeProcessDiagnosticsSnapshot(
    bool IsRunning,
    RuntimePreviewState State,
    int? ProcessId,
    string? ProjectId,
    string? PackagePath,
    string? ContentSha256,
    string? Url,
    DateTimeOffset? StartedUtc,
    IReadOnlyList<string> RecentLogLines);
