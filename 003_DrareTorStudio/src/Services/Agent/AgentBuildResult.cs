/*
 * Carries an agent build's outcome: a success flag, a nullable package path and SHA-256 string,
 * diagnostics, and whether a draft was built.
 */
namespace DrareTor.Studio.Services.Agent;

using System.IO.Compression;
using System.Security.Cryptography;
using DrareTor.ProjectModel;
using DrareTor.ProjectSystem;

public sealed record AgentBuildResult(
    bool Success,
    string? PackagePath,
    string? PackageSha256,
    IReadOnlyList<ProjectAgentDiagnostic> Diagnostics,
    bool BuiltDraft);
