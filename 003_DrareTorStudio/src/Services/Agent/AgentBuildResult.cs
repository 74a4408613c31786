namespace DrareTor.Studio.Services.Agent;

using System.IO.Compression;
using System.Security.Cryptography;
using DrareTor.ProjectCompiler.Api;
using DrareTor.ProjectModel;
using DrareTor.ProjectModularization;
using DrareTor.ProjectSystem;
using DrareTor.ProjectSystem.Packaging;

public sealed record AgentBuildResult(
    bool Success,
    string? PackagePath,
    string? PackageSha256,
    IReadOnlyList<ProjectAgentDiagnostic> Diagnostics,
    bool BuiltDraft);
