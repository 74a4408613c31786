using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace DrareTor.Security;

/// <summary>
/// One live session: the bearer token, the account it belongs to and its expiry.
/// </summary>
/// <remarks>
/// <see cref="ConsoleScope"/> is only meaningful for
/// <see cref="RuntimeSessionKind.LocalConsole"/> sessions, whose principal is built
/// from it rather than from an account record.
/// </remarks>
public sealed record RuntimeSession(
    string Token,
    RuntimeSessionKind Kind,
    string UserId,
    string UserName,
    SecurityAuthenticationMethod Method,
    DateTimeOffset CreatedUtc,
    DateTimeOffset LastSeenUtc,
    DateTimeOffset ExpiresUtc,
    string CsrfToken,
    RuntimePermission ConsoleScope = RuntimePermission.All);

/// <summary>
/// The console's account of who is using it right now.
/// </summary>
/// <remarks>
/// A session is what turns <b>"I clicked a button" into "I logged in long enough
/// ago and recently enough to click this button"</b>. Every authenticated request
/// is checked against <see cref="SecurityPolicy.SessionIdleTimeout"/> and
/// <see cref="SecurityPolicy.SessionAbsoluteTimeout"/>.
///
/// <para>There are two kinds of session. An ordinary
/// <see cref="RuntimeSessionKind.User"/> session belongs to a named account and
/// takes its scope from <see cref="SecurityPrincipal.FromUser"/>. A
/// <see cref="RuntimeSessionKind.LocalConsole"/> session is the shared local
/// console identity; it is honoured only from a loopback peer.</para>
/// </remarks>
public sealed class RuntimeSessionStore
{
    /// <summary>The principal name of the single shared console identity. Its
    /// sessions carry <see cref="RuntimeSessionKind.LocalConsole"/>.</summary>
    public const string ConsoleUserId = "local-console";

    private readonly object _sync = new();
    private readonly Dictionary<string, RuntimeSession> _sessions = new(StringComparer.Ordinal);
    private readonly SecurityStore _users;
    private readonly ISecurityAuditSink _audit;

    /// <summary>Binds the store to the account list it consults on every resolution.</summary>
    public RuntimeSessionStore(SecurityStore users, SecurityPolicy? policy = null, ISecurityAuditSink? audit = null)
    {
        _users = users ?? throw new ArgumentNullException(nameof(users));
        // An explicit policy overrides the account list's policy for timeouts and the session cap.
        Policy = policy ?? users.Policy;
        _audit = audit ?? NullSecurityAuditSink.Instance;
    }

    /// <summary>Gets the effective policy (defaulting to the account list's own).</summary>
    public SecurityPolicy Policy { get; }

    /// <summary>Gets the number of live sessions.</summary>
    public int Count { get { lock (_sync) return _sessions.Count; } }

    /// <summary>
    /// Mints a real session for a named account.
    /// </summary>
    /// <remarks>
    /// The token is the secret; it must be delivered once and never logged.
    /// <paramref name="method"/> is recorded because a console (LOCAL) session is
    /// supposed to be visibly different from a Windows or local-account one.
    /// </remarks>
    public RuntimeSession Create(SecurityUser user, SecurityAuthenticationMethod method, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(user);
        return Add(new RuntimeSession(
            NewToken(), RuntimeSessionKind.User, user.Id, user.Name, method,
            now, now, now.Add(Policy.SessionAbsoluteTimeout), NewToken(), RuntimePermission.All));
    }

    /// <summary>
    /// Mints a local console session carrying <paramref name="scope"/>.
    /// </summary>
    public RuntimeSession CreateConsoleSession(DateTimeOffset now, RuntimePermission scope = RuntimePermission.All)
    {
        return Add(new RuntimeSession(
            NewToken(), RuntimeSessionKind.LocalConsole, ConsoleUserId, "local console",
            SecurityAuthenticationMethod.ConsoleLink,
            now, now, now.Add(Policy.SessionAbsoluteTimeout), NewToken(), scope));
    }

    /// <summary>
    /// Resolves a token into a principal, refreshing last-seen on success.
    /// </summary>
    /// <remarks>
    /// An expired session is removed rather than merely reported, so a revoked or
    /// idle token costs nothing afterwards.
    ///
    /// <para>A local console session is never upgraded into a named principal,
    /// and it is only honoured when <paramref name="isLoopbackPeer"/> is set;
    /// reached from anywhere else it is removed. A session whose account is gone
    /// or disabled is removed as well.</para>
    /// </remarks>
    public bool TryResolve(string? token, DateTimeOffset now, SecurityAuthenticationMethod method,
        bool isLoopbackPeer, out SecurityPrincipal? principal, out RuntimeSession? session)
    {
        principal = null;
        session = null;
        // A null or blank token is refused without taking the lock.
        if (string.IsNullOrWhiteSpace(token)) return false;

        lock (_sync)
        {
            if (!_sessions.TryGetValue(token, out RuntimeSession? existing)) return false;

            // A session dies on whichever limit comes first. ExpiresUtc is fixed when the session
            // is created and is never moved by activity. With a 20-minute idle timeout, a token
            // last seen 25 minutes ago is dropped even when its absolute expiry is hours away.
            if (now - existing.LastSeenUtc > Policy.SessionIdleTimeout || now >= existing.ExpiresUtc)
            {
                _sessions.Remove(token);
                return false;
            }

            if (existing.Kind == RuntimeSessionKind.LocalConsole)
            {
                if (!isLoopbackPeer)
                {
                    // A console token reached from anywhere but loopback is
                    // simply not the same token and is refused.
                    _sessions.Remove(token);
                    return false;
                }

                // Method is replaced by the current request's method, so the principal choice
                // below follows how this request arrived, not how the session was created.
                session = existing with { LastSeenUtc = now, Method = method };
                _sessions[token] = session;
                // The full console principal is granted only when this request's method is
                // LocalConsole and the scope is All. A session minted as ConsoleLink, or one with
                // a narrower scope, resolves to a link principal limited to its ConsoleScope.
                principal = method == SecurityAuthenticationMethod.LocalConsole && existing.ConsoleScope == RuntimePermission.All
                    ? SecurityPrincipal.LocalConsole()
                    : SecurityPrincipal.LocalConsoleLink(existing.ConsoleScope);
                return true;
            }

            // The account is looked up again on every resolution, so disabling or deleting it ends
            // its sessions at their next request.
            if (!_users.TryFindById(existing.UserId, out SecurityUser? user) || !user.Enabled)
            {
                _sessions.Remove(token);
                return false;
            }

            session = existing with { LastSeenUtc = now, Method = method };
            _sessions[token] = session;
            // The principal is built from the account record fetched just now, not from anything
            // captured when the session was created.
            principal = SecurityPrincipal.FromUser(user, method, existing.Token);
            return true;
        }
    }

    /// <summary>
    /// Logs a session out.
    /// </summary>
    public bool Revoke(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        lock (_sync) return _sessions.Remove(token);
    }

    /// <summary>
    /// Drops every session belonging to an account and returns how many there were.
    /// </summary>
    public int RevokeAllForUser(string userId)
    {
        lock (_sync)
        {
            // Tokens are copied to an array first because the dictionary cannot be modified while
            // it is being enumerated.
            string[] victims = [.. _sessions.Values.Where(item => string.Equals(item.UserId, userId, StringComparison.Ordinal)).Select(item => item.Token)];
            foreach (string token in victims) _sessions.Remove(token);
            return victims.Length;
        }
    }

    /// <summary>
    /// Journals a revocation. Separate from <see cref="Revoke(string)"/> because
    /// the caller knows who asked and what actor that was, the store does not.
    /// </summary>
    public Task RecordRevokedAsync(RuntimeSession session, string actor, string reason, CancellationToken cancellationToken = default)
    {
        // The timestamp comes from the system clock, not from any caller-supplied time.
        return _audit.RecordAsync(new SecurityAuditEvent(DateTimeOffset.UtcNow, actor, "SecuritySessionRevoked", session.UserName, reason), cancellationToken).AsTask();
    }

    private RuntimeSession Add(RuntimeSession session)
    {
        lock (_sync)
        {
            // At most one session is evicted per add. That keeps the count at the cap only while
            // nothing else inserts past it; with a cap of 3 and 3 live sessions, the oldest goes
            // and the new one makes 3 again.
            if (_sessions.Count >= Policy.MaxSessions)
            {
                // Refusing would let one botched client lock everyone out; the
                // oldest-seen session is the one most likely to be abandoned.
                RuntimeSession oldest = _sessions.Values.OrderBy(item => item.LastSeenUtc).First();
                _sessions.Remove(oldest.Token);
            }

            _sessions[session.Token] = session;
        }

        return session;
    }

    private static string NewToken()
    {
        // 32 random bytes encode to 44 Base64 characters with one '=' of padding, leaving a
        // 43-character token. The URL-safe alphabet lets it travel in headers, cookies and query
        // strings without escaping.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}

/// <summary>
/// Short-lived, single-use codes that sign a machine in.
/// </summary>
/// <remarks>
/// The reason this exists at all is the URL bar. A token that could be pasted into
/// a browser address bar would leak into browser history, the jump list and
/// screenshots, and would be remembered forever. A code is worthless within
/// seconds and worthless after one use, so even if it does leak it buys nothing.
/// </remarks>
public sealed class OneTimeCodeStore
{
    private sealed record CodeEntry(DateTimeOffset ExpiresAtUtc, RuntimePermission Scope);

    private readonly object _sync = new();
    private readonly Dictionary<string, CodeEntry> _codes = new(StringComparer.Ordinal);
    private readonly TimeSpan _lifetime;

    /// <summary>Configures how long a freshly issued code may be redeemed.</summary>
    public OneTimeCodeStore(TimeSpan lifetime)
    {
        _lifetime = lifetime;
    }

    /// <summary>
    /// Issues a code that will be redeemed into a session carrying
    /// <paramref name="scope"/>.
    /// </summary>
    public string Issue(DateTimeOffset now, RuntimePermission scope = RuntimePermission.All)
    {
        // 16 random bytes encode to 24 Base64 characters with two '=' of padding, leaving a
        // 22-character code.
        string code = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

        lock (_sync)
        {
            // Pruning on issue stops unredeemed codes from piling up when nobody ever redeems
            // them.
            Prune(now);
            _codes[code] = new CodeEntry(now.Add(_lifetime), scope);
        }

        return code;
    }

    /// <summary>
    /// Redeems a code at most once, yielding the scope it was issued with.
    /// Expired codes are pruned first; a redeemed code is removed so it cannot be
    /// used again.
    /// </summary>
    public RuntimePermission? Redeem(string? code, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;

        lock (_sync)
        {
            // Expired codes are pruned before the lookup, so a code is refused once now reaches
            // its expiry. With a zero lifetime, a code can never be redeemed.
            Prune(now);
            if (!_codes.TryGetValue(code, out CodeEntry? entry)) return null;
            // Removing the code before returning is what makes it single-use; a second redeem
            // finds nothing and returns null.
            _codes.Remove(code);
            return entry.Scope;
        }
    }

    /// <summary>Gets the number of outstanding codes.</summary>
    public int Count { get { lock (_sync) return _codes.Count; } }

    private void Prune(DateTimeOffset now)
    {
        // ToArray takes a snapshot of the keys so that removing entries does not disturb the
        // enumeration.
        foreach (string key in _codes.Where(item => item.Value.ExpiresAtUtc <= now).Select(item => item.Key).ToArray())
        {
            _codes.Remove(key);
        }
    }
}
