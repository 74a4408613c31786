/*
 * Creates and checks identifiers made of a prefix, an underscore and 32 lowercase hex digits. The
 * prefix is normalized first, and a fresh Guid supplies the tail. New and NewMany retry only when
 * a candidate collides with the supplied existing ids, which are copied into a private set.
 */
using System.Text;

namespace DrareTor.ProjectModel;

public static class StableId
{
    public const int OpaqueLength = 32;

    /// <summary>
    /// The first character must be a letter or underscore, and the rest may be letters, digits,
    /// underscores or hyphens; null and empty fail. Ids built by Compose always pass.
    /// </summary>
    public static Boolean IsValid(String value)
    {
        if (String.IsNullOrEmpty(value) || !IsStart(value[0]))
            return false;
        for (var index = 1; index < value.Length; index++)
            if (!IsPart(value[index]))
                return false;
        return true;
    }

    public static String New(String prefix, IEnumerable<String>? existingIds = null)
    {
        var normalizedPrefix = NormalizePrefix(prefix);
        var existing = existingIds is null ? null : new HashSet<String>(existingIds, StringComparer.Ordinal);
        String candidate;
        do
        {
            candidate = Compose(normalizedPrefix);
        } while (existing is not null && !existing.Add(candidate));
        return candidate;
    }

    public static IReadOnlyList<String> NewMany(String prefix, IEnumerable<String>? existingIds, Int32 count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (count == 0)
            return [];
        var normalizedPrefix = NormalizePrefix(prefix);
        var existing = existingIds is null ? null : new HashSet<String>(existingIds, StringComparer.Ordinal);
        var result = new List<String>(count);
        // Each accepted id joins the set, so the results are also distinct from one another; with
        // null existingIds no check is made.
        while (result.Count < count)
        {
            var candidate = Compose(normalizedPrefix);
            if (existing is null || existing.Add(candidate))
                result.Add(candidate);
        }
        return result;
    }

    /// <summary>
    /// The N format gives exactly 32 hex digits, so the slice keeps the whole string: prefix tag
    /// yields tag_ plus 32 digits, 36 characters in all.
    /// </summary>
    private static String Compose(String normalizedPrefix)
        => $"{normalizedPrefix}_{Guid.NewGuid():N}"[..(normalizedPrefix.Length + 1 + OpaqueLength)];

    private static String NormalizePrefix(String prefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        var builder = new StringBuilder(prefix.Length);
        foreach (var character in prefix)
        {
            if (character is >= 'A' and <= 'Z')
                builder.Append(Char.ToLowerInvariant(character));
            else if (character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
                builder.Append(character);
        }
        // Trimming underscores means inputs such as "__" or "-!" normalize to empty and fall back
        // to obj.
        var normalized = builder.ToString().Trim('_');
        if (normalized.Length == 0)
            return "obj";
        // Example: "3D-Shape" becomes "3dshape", and because it starts with a digit it is returned
        // as "obj_3dshape".
        return IsStart(normalized[0]) ? normalized : "obj_" + normalized;
    }

    private static Boolean IsStart(Char character) => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_';
    private static Boolean IsPart(Char character) => IsStart(character) || character is >= '0' and <= '9' or '-';

}
