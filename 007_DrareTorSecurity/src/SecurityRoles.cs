/*
 * Maps the four built-in role names to fixed permission sets and merges a user's role list into
 * one permission value. Lookups ignore case, so "Operator" and "operator" grant the same set.
 * Names outside the table grant nothing and are listed by Unknown.
 */
using System.Collections.Frozen;

namespace DrareTor.Security;

public static class SecurityRoles
{
    public const string Viewer = "viewer";
    public const string Operator = "operator";
    public const string Engineer = "engineer";
    public const string Administrator = "administrator";

    public static IReadOnlyList<string> All { get; } = [Viewer, Operator, Engineer, Administrator];

    /// <summary>
    /// Built once when the type initializes and frozen, so every lookup reads the same table. Each
    /// of the first three roles holds every permission of the role before it, plus more.
    /// </summary>
    static readonly FrozenDictionary<string, RuntimePermission> BuiltInRoles =
        new Dictionary<string, RuntimePermission>(StringComparer.OrdinalIgnoreCase)
        {
            [Viewer]        = RuntimePermission.View | RuntimePermission.ViewHistory,
            [Operator]      = RuntimePermission.View | RuntimePermission.Control | RuntimePermission.AcknowledgeAlarm | RuntimePermission.ViewHistory,
            [Engineer]      = RuntimePermission.View | RuntimePermission.Control | RuntimePermission.AcknowledgeAlarm | RuntimePermission.ViewHistory | RuntimePermission.Configure,
            [Administrator] = RuntimePermission.All
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    public static bool IsKnown(string role) => BuiltInRoles.ContainsKey(role);

    public static bool TryGetPermissions(string role, out RuntimePermission permissions) => BuiltInRoles.TryGetValue(role, out permissions);

    /// <summary>
    /// Union of the permissions that the recognized roles confer. Unknown
    /// names contribute nothing.
    /// </summary>
    public static RuntimePermission Resolve(IEnumerable<string> roles)
    {
        ArgumentNullException.ThrowIfNull(roles);
        var result = RuntimePermission.None;
        foreach (var role in roles)
            if (BuiltInRoles.TryGetValue(role ?? string.Empty, out var granted))
                result |= granted;
        return result;
    }

    /// <summary>
    /// Roles not part of the built-in set. Such a user keeps the roles and
    /// confers no permissions from them; <c>users set-roles</c> warns.
    /// </summary>
    public static IReadOnlyList<string> Unknown(IEnumerable<string> roles) => (from role in roles
                                                                                where !BuiltInRoles.ContainsKey(role ?? string.Empty)
                                                                                select role).ToArray();
}
