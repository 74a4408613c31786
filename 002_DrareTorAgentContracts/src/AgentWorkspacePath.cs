using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrareTor.Agent.Contracts;

/// <summary>
/// Canonical forms for the project workspace paths carried across the Studio,
/// connector and runtime.
///
/// <para>
/// Comparing them raw is wrong in several ways at once. A link or mounted
/// volume spells the same physical folder with a different string. A
/// trailing separator, an '<c>..</c>' or a relative segment makes one folder
/// look like two. Windows itself is case-insensitive on the common volumes,
/// so the same engineer can reach one folder through two strings.
/// </para>
///
/// <para>
/// Kept in one place so every side compares exactly what this does rather
/// than a second re-implementation. The file system is only consulted to
/// resolve a link to the folder it names, and the resolved form is never
/// required to exist.
/// </para>
/// </summary>
public static class AgentWorkspacePath
{
    /// <summary>
    /// A canonical form of <paramref name="path"/>: absolute, with a link
    /// resolved to the folder it names and '<c>.</c>', '<c>..</c>' and
    /// trailing separators removed. Null for a path that cannot be an
    /// absolute location at all.
    /// </summary>
    public static string? Canonicalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string full;
        try
        {
            full = Path.GetFullPath(path);

            // A link and the folder it names must compare equal.
            if (Directory.Exists(full))
            {
                var info = new DirectoryInfo(full);
                var target = info.ResolveLinkTarget(returnFinalTarget: true);
                if (target is not null && !string.IsNullOrWhiteSpace(target.FullName))
                {
                    full = target.FullName;
                }
            }
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            return null;
        }

        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length == 0 ? full : trimmed;
    }

    /// <summary>
    /// True when the two paths name the same folder once normalized. Paths
    /// that cannot be normalized never compare equal.
    /// </summary>
    public static bool AreSame(string? first, string? second)
    {
        var a = Canonicalize(first);
        var b = Canonicalize(second);
        return a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The project folder holding a project file, canonicalized. Null when
    /// the path is empty or cannot be resolved.
    /// </summary>
    public static string? RootOfProjectFile(string? projectFilePath)
    {
        if (string.IsNullOrWhiteSpace(projectFilePath))
        {
            return null;
        }

        try
        {
            return Canonicalize(Path.GetDirectoryName(Path.GetFullPath(projectFilePath)));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
