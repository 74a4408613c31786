using System.Collections.Frozen;

namespace DrareTor.Security;

/// <summary>
/// The canonical names for the runtime's permissions (<c>Runtime.View</c>,
/// <c>Runtime.ViewHistory</c>, …), as users.json, the API and the Agent spell them.
/// </summary>
public static class RuntimePermissionNames
{
    private static readonly FrozenDictionary<RuntimePermission, string> CanonicalNames =
        new Dictionary<RuntimePermission, string>
        {
            [RuntimePermission.View] = "Runtime.View",
            [RuntimePermission.ViewHistory] = "Runtime.ViewHistory",
            [RuntimePermission.Control] = "Runtime.Control",
            [RuntimePermission.AcknowledgeAlarm] = "Runtime.AcknowledgeAlarm",
            [RuntimePermission.ManageTags] = "Runtime.ManageTags",
            [RuntimePermission.ManageProtocols] = "Runtime.ManageProtocols",
            [RuntimePermission.ManageUsers] = "Runtime.ManageUsers",
        }.ToFrozenDictionary();

    private static readonly FrozenDictionary<string, RuntimePermission> ByName = BuildLookup();

    /// <summary>
    /// Every grantable permission, in canonical-name order. <see cref="RuntimePermission.None"/>
    /// grants nothing and does not appear.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        CanonicalNames.Values.Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Comma-joined canonical names — for messages and the audit trail.
    /// </summary>
    public static string Format(RuntimePermission permissions) =>
        string.Join(", ", ToNames(permissions));

    /// <summary>The canonical name of each permission held.</summary>
    public static IReadOnlyList<string> ToNames(this RuntimePermission permissions) =>
        All.Where(name => permissions.HasFlag(ByName[name])).ToArray();

    /// <summary>
    /// Parses a comma- or semicolon-separated list of names; empty text is
    /// <see cref="RuntimePermission.None"/>.
    /// </summary>
    public static bool TryParse(
        string? text,
        out RuntimePermission permissions,
        out string? error)
    {
        permissions = RuntimePermission.None;
        error = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;

        foreach (var token in text.Split(
                     [',', ';'],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!ByName.TryGetValue(token, out var permission))
            {
                error = $"Unknown permission '{token}'. Supported permissions: {string.Join(", ", All)}.";
                permissions = RuntimePermission.None;
                return false;
            }

            permissions |= permission;
        }

        return true;
    }

    // Every canonical name, plus the same name without its "Runtime." prefix.
    private static FrozenDictionary<string, RuntimePermission> BuildLookup()
    {
        var lookup = new Dictionary<string, RuntimePermission>(StringComparer.OrdinalIgnoreCase);
        foreach (var (permission, name) in CanonicalNames)
        {
            lookup[name] = permission;
            lookup[name["Runtime.".Length..]] = permission;
        }

        return lookup.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }
}
