namespace DrareTor.Studio.Services;

/// <summary>A release staged on a Runtime Agent (the Agent's release descriptor).</summary>
public sealed record RuntimeManagementRelease(
    string Id,
    string ProjectId,
    string ProjectName,
    string PackageSha256,
    string PackageContentSha256,
    string PackagePath,
    DateTimeOffset StagedAtUtc);
