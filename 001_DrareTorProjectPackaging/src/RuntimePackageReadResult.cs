namespace DrareTor.ProjectPackaging;

/// <summary>The package that was read, or the reasons it could not be.</summary>
public sealed record RuntimePackageReadResult(RuntimePackage? Package, IReadOnlyList<string> Diagnostics)
{
    public bool IsSuccess => Package is not null && Diagnostics.Count == 0;
}
