using System;

namespace DrareTor.Studio.Services.Ai;

/// <summary>
/// A Windows application installed as a package rather than as a program
/// at a known path.
/// </summary>
public sealed record PackagedApplication(string AppUserModelId, string DisplayName)
{
    /// <summary>
    /// The packaged-application identity: the part of the AppUserModelId
    /// before the <c>!</c>, or the whole id when it has none.
    /// </summary>
    public string PackageFamilyName
        => AppUserModelId.Contains('!') ? AppUserModelId[..AppUserModelId.IndexOf('!')] : AppUserModelId;
}
