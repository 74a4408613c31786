/*
 * Immutable snapshot of a runtime host's update status: whether the service, its running state and
 * the engine are present, plus optional release, project and package-hash details.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;
using DrareTor.ProjectModel;
using DrareTor.Security;

namespace DrareTor.Studio.Services;

/// <summary>
/// Only the first three flags are required; the rest default to false or null.
/// </summary>
public sealed record RuntimeEngineUpdateState(
    bool ServicePresent,
    bool ServiceRunning,
    bool EnginePresent,
    bool RuntimeRunning = false,
    string? CurrentReleaseId = null,
    string? ProjectId = null,
    string? PackageSha256 = null,
    string? PackageContentSha256 = null,
    bool ManagementTokenPresent = false);
