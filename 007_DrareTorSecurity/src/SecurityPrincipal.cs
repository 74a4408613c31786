namespace DrareTor.Security;

/// <summary>
/// The identity a request is acting for, with the permissions already
/// resolved. This is all authorisation ever reads — it never resolves a
/// role name.
/// </summary>
public sealed class SecurityPrincipal
{
    /// <summary>
    /// Instances come only from the factories below. The lists are stored as passed, so FromUser
    /// hands in copies.
    /// </summary>
    private SecurityPrincipal(
        string userId,
        string? userName,
        RuntimePermission permissions,
        IReadOnlyList<string> roles,
        IReadOnlyList<string> resources,
        SecurityAuthenticationMethod method,
        string? sessionId)
    {
        UserId = userId;
        UserName = userName;
        Permissions = permissions;
        Roles = roles;
        Resources = resources;
        Method = method;
        SessionId = sessionId;
    }

    /// <summary>
    /// Both console factories use the same UserId. Only Method tells a full console session from a
    /// link session.
    /// </summary>
    public string UserId { get; }
    public string? UserName { get; }
    public RuntimePermission Permissions { get; }
    public IReadOnlyList<string> Roles { get; }

    /// <summary>
    /// What this identity may act on — station ids, or a prefix ending in
    /// <c>*</c>. Empty means no restriction: the identity predates this
    /// feature, or simply was not given a scope.
    /// </summary>
    public IReadOnlyList<string> Resources { get; }
    /// <summary>
    /// LocalConsole and ConsoleLink both make IsLocalConsole true. A link session with reduced
    /// permissions therefore still takes the console branch in Authorize, which skips resource
    /// grants.
    /// </summary>
    public SecurityAuthenticationMethod Method { get; }
    /// <summary>
    /// This is null for both console factories. Only FromUser supplies a session id.
    /// </summary>
    public string? SessionId { get; }

    /// <summary>
    /// A local session is no longer the whole system: creating
    /// a user or changing a password now require the remote surface too,
    /// because the database is shared.
    /// </summary>
    public bool IsLocalConsole => Method is SecurityAuthenticationMethod.LocalConsole
                                       or SecurityAuthenticationMethod.ConsoleLink;

    /// <summary>
    /// How this identity reads on an audit line. It replaced
    /// <c>UserName ?? "local console"</c> everywhere, and the expression
    /// was wrong in the same way it has always been: it treats the console
    /// as an ordinary account that may have been given any name, when in
    /// fact it carries no name at all.
    /// </summary>
    public string AuditName => IsLocalConsole ? "local console" : UserName!;

    /// <summary>
    /// ToArray snapshots the user's roles and grants. Changes to the user afterwards do not reach a
    /// principal already issued.
    /// </summary>
    internal static SecurityPrincipal FromUser(
        SecurityUser user,
        SecurityAuthenticationMethod method,
        string? sessionId)
        => new(user.Id, user.Name, user.ResolvePermissions(),
               user.Roles.ToArray(), user.Resources.ToArray(), method, sessionId);

    /// <summary>
    /// The full-control local session, for callers holding a real handle on
    /// the service: program startup, tests of in-process behaviour.
    /// </summary>
    /// <remarks>
    /// Ungated on purpose. Gating <c>OpenSession("local-console")</c> drove
    /// <c>RuntimeHost.StartAsync</c> and 206 test sites to obtain something
    /// that never left the process. A name alone mints
    /// nothing — every session this method returns is already in hand, so
    /// this is no new standing right. It is <c>RuntimePermission.All</c>,
    /// named. For a principal that reaches across a process boundary use
    /// <c>ILocalConsoleLink.TryOpenSession</c>, which still holds the
    /// check before it acts.
    /// </remarks>
    public static SecurityPrincipal LocalConsole()
        => new("local-console", "local console", RuntimePermission.All,
               [SecurityRoles.Administrator], Array.Empty<string>(),
               SecurityAuthenticationMethod.LocalConsole, null);

    /// <summary>A principal just resolved from
    /// <c>ILocalConsoleLink.TryOpenSession</c> for a real peer, carrying
    /// <paramref name="permissions"/> as read from a live request rather
    /// than granted outright — the trait is what that authorisation reads.
    /// Takes a parameter because the issuer holds the check where the
    /// handle is still unambiguous; see the ungated method above.</summary>
    public static SecurityPrincipal LocalConsoleLink(RuntimePermission permissions = RuntimePermission.All)
        => new("local-console", "local console", permissions,
               [SecurityRoles.Administrator], Array.Empty<string>(),
               SecurityAuthenticationMethod.ConsoleLink, null);

    /// <summary>True when this identity holds every one of the given permissions.</summary>
    public bool Has(RuntimePermission permission) => (Permissions & permission) == permission;
}
