/*
 * Carries the outcome of applying an agent change set: success, a nullable error, diagnostics and
 * the applied-operation count.
 */
namespace DrareTor.Studio.Services.Agent;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

public sealed record ApplyAgentChangeSetResult(
    bool Success,
    string? Error,
    IReadOnlyList<ProjectAgentDiagnostic> Diagnostics,
    int AppliedOperations);
