namespace DrareTor.Security;

/// <summary>
/// Outcome of a credential check. Deliberately does not distinguish an
/// unknown account from a wrong password.
/// </summary>
public enum AuthenticationOutcome
{
    Succeeded,
    Rejected,
    Locked
}

public sealed record AuthenticationResult(AuthenticationOutcome Outcome, SecurityUser? User, string? Message);

/// <summary>
/// One account in users.json (serialized camelCase). Mutable: the store updates
/// failure counts, lockout and hashes in place and then saves the whole document.
/// </summary>
public sealed class SecurityUser
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public List<string> Roles { get; set; } = [];

    /// <summary>
    /// Resource grants (a key such as <c>tag:boiler-1</c>, or a prefix ending in
    /// <c>*</c>); empty means unrestricted.
    /// </summary>
    public List<string> Resources { get; set; } = [];

    /// <summary>
    /// Permissions held beyond the roles: comma-separated names, see
    /// <see cref="RuntimePermissionNames"/>.
    /// </summary>
    public string Permissions { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset PasswordChangedAtUtc { get; set; }

    public int FailedAttempts { get; set; }

    public DateTimeOffset? LockedUntilUtc { get; set; }

    /// <summary>The union of what the roles confer and the extra permissions.</summary>
    public RuntimePermission ResolvePermissions() =>
        SecurityRoles.Resolve(Roles)
        | (RuntimePermissionNames.TryParse(Permissions, out var extra, out _) ? extra : RuntimePermission.None);

    /// <summary>The account as the user administration shows it — never the hash.</summary>
    public object ToPublicView() => new
    {
        Id,
        Name,
        Enabled,
        Roles = Roles.ToArray(),
        Resources = Resources.ToArray(),
        Permissions = RuntimePermissionNames.ToNames(ResolvePermissions()),
        CreatedAtUtc,
        PasswordChangedAtUtc,
        LockedUntilUtc,
    };
}
