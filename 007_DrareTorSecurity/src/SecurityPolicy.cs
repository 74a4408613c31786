namespace DrareTor.Security;

/// <summary>
/// The knobs a runtime instance runs under.
///
/// These are exactly the values OPERATING.md §3 chose, as one value;
/// the one thing that varies is
/// <see cref="PasswordIterations"/> — production keeps the §3 figure,
/// while the core's own test suite would otherwise spend a third of a
/// second deriving a key it is about to discard, per account.
/// </summary>
public sealed record SecurityPolicy
{
    /// <summary>OPERATING.md §3: a session is given 30 minutes of silence.</summary>
    public TimeSpan SessionIdleTimeout { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>Independent of idleness — a session that stays warm for a
    ///   shift is still ended at the end of it.</summary>
    public TimeSpan SessionAbsoluteTimeout { get; init; } = TimeSpan.FromHours(8);

    /// <summary>OPERATING.md §3: sustained failures lock the account.</summary>
    public int MaxFailedAttempts { get; init; } = 5;

    /// <summary>
    /// This policy only holds the figure. Nothing shown here applies it after MaxFailedAttempts.
    /// </summary>
    public TimeSpan LockoutDuration { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// This is a count of characters. The policy itself does not enforce it.
    /// </summary>
    public int MinimumPasswordLength { get; init; } = 12;

    /// <summary>
    /// This is the work factor for each password derivation. Lowering it makes each derivation
    /// cheaper, which is the reason tests override it.
    /// </summary>
    public int PasswordIterations { get; init; } = 210_000;

    /// <summary>Bounds the store, and the per-session activity
    /// stamp that authorisation takes a write lock to update. Without it a
    /// client that loops login never stops growing either — on the one path
    /// a denial-of-service reaches without holding the password.</summary>
    public int MaxSessions { get; init; } = 256;

    /// <summary>A console link expires quickly —
    /// it only has to survive the launching console long enough to reach
    /// its first request.</summary>
    public TimeSpan ConsoleLinkLifetime { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether a password may be verified over a transport that
    /// does not encrypt it. Off by default, because anything between the
    /// client and the api process reads such a password directly.
    /// Loopback is always allowed — there is nothing in between to read it.
    /// </summary>
    public bool AllowInsecureRemoteLogin { get; init; }

    /// <summary>
    /// The account a fresh database is seeded with.
    /// </summary>
    public string BootstrapUserName { get; init; } = "administrator";

    /// <summary>The deployment default used by the security engine.</summary>
    public static SecurityPolicy Default { get; } = new();

    /// <summary>
    /// Whether a password may be verified over a transport that does not
    /// encrypt it. Loopback is always allowed — there is
    /// nothing in between to read it.
    /// </summary>
    public bool IsLoginTransportAllowed(bool isSecureTransport, bool isLoopback)
        => isSecureTransport || isLoopback || AllowInsecureRemoteLogin;

    /// <summary>
    /// Loopback is tested before TLS, so a secure loopback connection is labelled "loopback". The
    /// long message appears only when IsLoginTransportAllowed is false.
    /// </summary>
    public string DescribeLoginTransportRule(bool isSecureTransport, bool isLoopback) =>
        IsLoginTransportAllowed(isSecureTransport, isLoopback)
            ? isLoopback ? "loopback" : isSecureTransport ? "TLS" : "cleartext (explicitly allowed)"
            : "refused: a password may not cross the network in cleartext. "
              + "Configure Runtime with --https-certificate, or start it with "
              + "--security-allow-insecure-login to accept the risk explicitly.";
}
