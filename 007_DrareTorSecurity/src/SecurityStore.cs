/*
 * Keeps the user accounts in memory and persists them as users.json in one directory, creating an
 * administrator with a random password when no file exists yet. Callers run InitializeAsync first;
 * until then State stays Missing and the in-memory list is empty, and once State is Corrupt,
 * authentication and every account change are refused. Readers take the current array under _sync:
 * account creation swaps in a new array, while logins and MutateAsync change user objects in
 * place. Each of these then calls SaveAsync, which serializes writers and replaces the file
 * through a temporary copy. Bootstrap, an unreadable file, login results and successful account
 * changes are reported to the audit sink.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace DrareTor.Security;

// The persistent user directory (HLD §5.10-5.12): BOOTSTRAP creates the initial
// administrator on a first run and refuses to guess on later runs if the store was damaged.
public sealed class SecurityStore
{
    /// <summary>
    /// Shared by reads and writes so the saved file uses camelCase names and indentation, while
    /// loading still accepts property names in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Falls back to the no-op sink in the constructor, so every audit call below can run without a
    /// null check.
    /// </summary>
    private readonly ISecurityAuditSink _audit;
    /// <summary>
    /// Guards only the _users reference and reads of the array; it is never held across an await.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Allows one SaveAsync at a time, so two concurrent saves cannot write the same temporary file
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Replaced with a new array rather than grown in place by account creation, so callers holding
    /// an earlier array keep a stable view.
    /// </summary>
    private SecurityUser[] _users = [];

    public SecurityStore(string directory, SecurityPolicy? policy = null, ISecurityAuditSink? audit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Resolved to an absolute path once, so FilePath and BootstrapFilePath do not depend on
        // the working directory changing later.
        Directory = Path.GetFullPath(directory);
        Policy = policy ?? SecurityPolicy.Default;
        _audit = audit ?? NullSecurityAuditSink.Instance;
    }

    /// <summary>
    /// Changed only by InitializeAsync; Loaded, Corrupt and Provisioned are the results it can set.
    /// </summary>
    public SecurityStoreState State { get; private set; } = SecurityStoreState.Missing;

    public string Directory { get; }

    public string FilePath => Path.Combine(Directory, "users.json");

    public string BootstrapFilePath => Path.Combine(Directory, "bootstrap-admin.txt");

    public SecurityPolicy Policy { get; }

    public string? LoadError { get; private set; }

    public IReadOnlyList<SecurityUser> Users
    {
        // Returns the live array itself, not a copy; that array is only ever replaced wholesale,
        // never resized.
        get { lock (_sync) return _users; }
    }

    public bool HasUsers => Users.Count > 0;

    // Bootstrap: a missing store is provisioned once with a random password that
    // is written to a file and never regenerated; an unreadable one is left untouched so nobody is
    // silently replaced.
    public async Task<BootstrapOutcome> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Only the existence of users.json decides between loading and provisioning. A file that
        // exists but holds no usable users loads as an empty directory and is never
        // re-bootstrapped.
        if (File.Exists(FilePath))
        {
            var document = await ReadDocumentAsync(cancellationToken);
            // A null document covers read errors, a JSON null, malformed JSON and an unsupported
            // schema version; LoadError already holds the reason.
            if (document is null)
            {
                State = SecurityStoreState.Corrupt;
                await _audit.RecordAsync(new SecurityAuditEvent(
                    DateTimeOffset.UtcNow, "system", "SecurityConfigurationUnreadable", FilePath,
                    LoadError ?? "The security configuration could not be read."), cancellationToken);
                return new BootstrapOutcome(SecurityStoreState.Corrupt, null, null, LoadError);
            }

            // Entries with a blank name or blank hash are dropped here rather than failing the
            // whole load.
            lock (_sync)
                _users = Normalize(document.Users);
            State = SecurityStoreState.Loaded;
            return new BootstrapOutcome(State, null, null, null);
        }

        // With the default 16 bytes this is a 22-character password; only its hash is kept in the
        // user record.
        var password = GeneratePassword();
        var administrator = new SecurityUser
        {
            Id = "user_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            Name = Policy.BootstrapUserName,
            Enabled = true,
            Roles = ["administrator"],
            PasswordHash = PasswordHasher.Hash(password, Policy.PasswordIterations),
            CreatedAtUtc = DateTimeOffset.UtcNow,
            PasswordChangedAtUtc = DateTimeOffset.UtcNow
        };
        lock (_sync)
            _users = [administrator];

        // The user file is saved before the bootstrap file is written, and State becomes
        // Provisioned only after both writes succeed.
        await SaveAsync(cancellationToken);
        await WriteBootstrapFileAsync(password, cancellationToken);
        State = SecurityStoreState.Provisioned;
        await _audit.RecordAsync(new SecurityAuditEvent(
            DateTimeOffset.UtcNow, "system", "SecurityBootstrapAdministratorCreated", administrator.Name,
            $"Bootstrap administrator created; the initial password is in {BootstrapFilePath}."), cancellationToken);
        // This is the only outcome that carries the plain password back to the caller.
        return new BootstrapOutcome(State, administrator.Name, password, null);
    }

    /// <summary>
    /// Trims the given name and compares it with stored names ignoring case, so " ADMIN" finds
    /// "admin"; a blank name returns false without taking the lock.
    /// </summary>
    public bool TryFindByName(string name, out SecurityUser user)
    {
        user = null!;
        if (string.IsNullOrWhiteSpace(name))
            return false;

        lock (_sync)
        {
            var match = _users.FirstOrDefault(item =>
                string.Equals(item.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is null)
                return false;
            user = match;
            return true;
        }
    }

    /// <summary>
    /// Unlike the name lookup, ids are matched exactly: no trimming and case-sensitive.
    /// </summary>
    public bool TryFindById(string id, out SecurityUser user)
    {
        user = null!;
        if (string.IsNullOrWhiteSpace(id))
            return false;

        lock (_sync)
        {
            var match = _users.FirstOrDefault(item =>
                string.Equals(item.Id, id, StringComparison.Ordinal));
            if (match is null)
                return false;
            user = match;
            return true;
        }
    }

    // Verify credentials, count failures, lock out, and record the outcome.
    public async Task<AuthenticationResult> AuthenticateAsync(
        string name, string password, CancellationToken cancellationToken = default)
    {
        // Refuses without auditing, since no user record can be trusted while the file is
        // unreadable.
        if (State == SecurityStoreState.Corrupt)
        {
            return new AuthenticationResult(AuthenticationOutcome.Rejected, null,
                "The security configuration could not be read, so no account can be authenticated.");
        }

        if (!TryFindByName(name, out var user))
        {
            // The hasher runs with the configured iteration count even though no user matched, and
            // its result is discarded; the caller then gets the same message as for a wrong
            // password.
            PasswordHasher.VerifyDummy(password ?? string.Empty, Policy.PasswordIterations);
            await _audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow, name ?? string.Empty, "SecurityLoginFailed", name ?? string.Empty, "Unknown user name."),
                cancellationToken);
            return new AuthenticationResult(AuthenticationOutcome.Rejected, null, "Invalid user name or password.");
        }

        var now = DateTimeOffset.UtcNow;
        // An active lock rejects before the password is checked, so attempts during the lock
        // neither verify nor add to the failure count.
        if (user.LockedUntilUtc is { } lockedUntil && lockedUntil > now)
        {
            await _audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow, user.Name, "SecurityLoginLockedOut", user.Name,
                $"Account is locked until {lockedUntil:O}."), cancellationToken);
            return new AuthenticationResult(AuthenticationOutcome.Locked, user,
                $"The account is locked until {lockedUntil.ToLocalTime():HH:mm:ss}.");
        }

        if (!PasswordHasher.Verify(password ?? string.Empty, user.PasswordHash))
        {
            // With a limit of 5, the fifth consecutive wrong password sets the lock and resets the
            // counter to 0, so counting starts over once the lock expires.
            user.FailedAttempts++;
            if (user.FailedAttempts >= Policy.MaxFailedAttempts)
            {
                user.LockedUntilUtc = now.Add(Policy.LockoutDuration);
                user.FailedAttempts = 0;
            }
            // Failure counts and locks are persisted immediately, so restarting the process does
            // not clear them.
            await SaveAsync(cancellationToken);
            await _audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow, user.Name, "SecurityLoginFailed", user.Name,
                user.LockedUntilUtc is { } locked && locked > now
                    ? $"Wrong password; account locked until {locked:O}."
                    : "Wrong password."), cancellationToken);
            return new AuthenticationResult(AuthenticationOutcome.Rejected, user, "Invalid user name or password.");
        }

        // A correct password clears the failure state and is saved before the enabled check. A
        // disabled account that enters the right password still has its counter and lock cleared.
        user.FailedAttempts = 0;
        user.LockedUntilUtc = null;
        // When the stored hash uses different parameters than the policy, it is recomputed from
        // the password just verified, and the change time is updated.
        if (PasswordHasher.NeedsRehash(user.PasswordHash, Policy.PasswordIterations))
        {
            user.PasswordHash = PasswordHasher.Hash(password!, Policy.PasswordIterations);
            user.PasswordChangedAtUtc = now;
        }
        await SaveAsync(cancellationToken);

        if (!user.Enabled)
        {
            await _audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow, user.Name, "SecurityLoginFailed", user.Name, "The account is disabled."),
                cancellationToken);
            return new AuthenticationResult(AuthenticationOutcome.Rejected, user, "The account is disabled.");
        }

        await _audit.RecordAsync(new SecurityAuditEvent(
            DateTimeOffset.UtcNow, user.Name, "SecurityLoginSucceeded", user.Name,
            $"Roles: {string.Join(", ", user.Roles)}."), cancellationToken);
        return new AuthenticationResult(AuthenticationOutcome.Succeeded, user, "Authenticated.");
    }

    // Every change to a user is audited, and the last enabled administrator cannot
    // be disabled or lose the administrator role.
    public async Task<(SecurityUser? User, string? Error)> CreateUserAsync(
        string name, string password, IEnumerable<string> roles,
        IEnumerable<string>? resources = null, string permissions = "",
        CancellationToken cancellationToken = default)
    {
        if (State == SecurityStoreState.Corrupt)
            return (null, "The security configuration could not be read.");

        // Validation runs in a fixed order and stops at the first problem: name length after
        // trimming, whitespace inside the name, an existing name ignoring case, then password,
        // roles, and finally the permissions string.
        var userName = (name ?? string.Empty).Trim();
        if (userName.Length < 3)
            return (null, "A user name must be at least 3 characters long.");
        if (userName.Any(char.IsWhiteSpace))
            return (null, "A user name cannot contain whitespace.");
        if (TryFindByName(userName, out _))
            return (null, $"A user named '{userName}' already exists.");

        var passwordProblem = ValidatePassword(password);
        if (passwordProblem is not null)
            return (null, passwordProblem);

        // Blank role names are ignored before counting, so a list of only blanks is reported as
        // having no roles.
        var roleList = roles.Where(role => !string.IsNullOrWhiteSpace(role)).Select(role => role.Trim()).ToArray();
        if (roleList.Length == 0)
            return (null, "At least one role is required.");

        var unknown = SecurityRoles.Unknown(roleList);
        if (unknown is not null && unknown.Count > 0)
            return (null, $"Unknown role(s): {string.Join(", ", unknown)}. Supported roles: {string.Join(", ", SecurityRoles.All)}.");

        // The permissions text is only checked here; the untrimmed original string is what gets
        // stored.
        if (!RuntimePermissionNames.TryParse(permissions, out _, out var permissionError))
            return (null, permissionError);

        var user = new SecurityUser
        {
            Id = "user_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            Name = userName,
            Enabled = true,
            Roles = roleList.ToList(),
            Resources = resources?.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToList()
                      ?? [],
            Permissions = permissions ?? string.Empty,
            PasswordHash = PasswordHasher.Hash(password!, Policy.PasswordIterations),
            CreatedAtUtc = DateTimeOffset.UtcNow,
            PasswordChangedAtUtc = DateTimeOffset.UtcNow
        };

        // The existing users keep their positions and the new user is appended at index
        // _users.Length, for example index 2 in a list of two.
        lock (_sync)
        {
            // Copy so an authenticating thread reading the previous snapshot keeps it.
            var next = new SecurityUser[_users.Length + 1];
            _users.AsSpan().CopyTo(next);
            next[_users.Length] = user;
            _users = next;
        }

        // The new user becomes visible to lookups before the file is written; a failing save
        // throws after the in-memory list has already changed.
        await SaveAsync(cancellationToken);
        await _audit.RecordAsync(new SecurityAuditEvent(
            DateTimeOffset.UtcNow, "security", "SecurityUserCreated", user.Name,
            $"Roles: {string.Join(", ", user.Roles)}."), cancellationToken);
        return (user, null);
    }

    public Task<(bool Ok, string? Error)> SetEnabledAsync(
        string id, bool enabled, CancellationToken cancellationToken = default)
    {
        return MutateAsync(id, user =>
        {
            // Re-enabling is never blocked; only disabling the sole enabled user who can manage
            // users is refused.
            if (!enabled && IsLastAdministrator(user))
                return "The last enabled administrator cannot be disabled.";
            user.Enabled = enabled;
            return null;
        }, enabled ? "SecurityUserEnabled" : "SecurityUserDisabled", cancellationToken);
    }

    public Task<(bool Ok, string? Error)> SetRolesAsync(
        string id, IEnumerable<string> roles, CancellationToken cancellationToken = default)
    {
        var roleList = roles.Where(role => !string.IsNullOrWhiteSpace(role)).Select(role => role.Trim()).ToArray();
        // Unknown role names are reported before the empty-list check, the reverse of the order in
        // CreateUserAsync.
        var unknown = SecurityRoles.Unknown(roleList);
        if (unknown is not null && unknown.Count > 0)
        {
            return Task.FromResult<(bool Ok, string? Error)>((false,
                $"Unknown role(s): {string.Join(", ", unknown)}. Supported roles: {string.Join(", ", SecurityRoles.All)}."));
        }
        if (roleList.Length == 0)
            return Task.FromResult<(bool Ok, string? Error)>((false, "At least one role is required."));

        return MutateAsync(id, user =>
        {
            var grants = SecurityRoles.Resolve(roleList);
            // IsLastAdministrator looks at the user's current roles, and the new list is judged by
            // the permissions it resolves to. A last administrator may switch to any roles that
            // still grant ManageUsers.
            if (IsLastAdministrator(user) && !grants.HasFlag(RuntimePermission.ManageUsers))
                return "The last administrator cannot lose the administrator role.";
            user.Roles = roleList.ToList();
            return null;
        }, "SecurityUserRolesChanged", cancellationToken);
    }

    public Task<(bool Ok, string? Error)> SetPasswordAsync(
        string id, string password, CancellationToken cancellationToken = default)
    {
        var problem = ValidatePassword(password);
        if (problem is not null)
            return Task.FromResult<(bool Ok, string? Error)>((false, problem));

        // The length check runs before the user lookup, so a short password is reported even for
        // an unknown id.
        return MutateAsync(id, user =>
        {
            user.PasswordHash = PasswordHasher.Hash(password, Policy.PasswordIterations);
            user.PasswordChangedAtUtc = DateTimeOffset.UtcNow;
            // Setting a password also lifts any lockout and clears the failure count.
            user.FailedAttempts = 0;
            user.LockedUntilUtc = null;
            return null;
        }, "SecurityUserPasswordChanged", cancellationToken);
    }

    public string? ValidatePassword(string? password)
    {
        // Null and empty are treated as too short; only the length is checked, not the content.
        if (string.IsNullOrEmpty(password) || password.Length < Policy.MinimumPasswordLength)
            return $"A password must be at least {Policy.MinimumPasswordLength} characters long.";
        return null;
    }

    // A password that is strong enough to be used for real; called with no argument it produces the
    // bootstrap password.
    public static string GeneratePassword(int bytes = 16)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Shared by every id-based change. The callback changes the user in place and returns an error
    /// text to stop, and only then is the file saved and the action audited.
    /// </summary>
    private async Task<(bool Ok, string? Error)> MutateAsync(
        string id, Func<SecurityUser, string?> mutate, string auditAction, CancellationToken cancellationToken)
    {
        if (State == SecurityStoreState.Corrupt)
            return (false, "The security configuration could not be read.");
        if (!TryFindById(id, out var user))
            return (false, $"User '{id}' was not found.");

        // The callback works on the shared user object without _sync, and nothing is saved when it
        // returns an error.
        var problem = mutate(user);
        if (problem is not null)
            return (false, problem);

        await SaveAsync(cancellationToken);
        await _audit.RecordAsync(new SecurityAuditEvent(
            DateTimeOffset.UtcNow, "security", auditAction, user.Name, string.Empty), cancellationToken);
        return (true, null);
    }

    // An administrator is any enabled user permitted to manage other users.
    private bool IsLastAdministrator(SecurityUser candidate)
    {
        lock (_sync)
        {
            // Counts enabled users whose resolved permissions include ManageUsers. With two such
            // users, the count is 2 and either of them may be disabled or lose the role.
            var enabledAdministrators = _users.Count(item =>
                item.Enabled && item.ResolvePermissions().HasFlag(RuntimePermission.ManageUsers));
            // A disabled candidate or one without ManageUsers is never the last administrator,
            // whatever the count is.
            return enabledAdministrators <= 1
                   && candidate.Enabled
                   && candidate.ResolvePermissions().HasFlag(RuntimePermission.ManageUsers);
        }
    }

    /// <summary>
    /// Returns a new array, so the deserialized list is not shared with the store.
    /// </summary>
    private static SecurityUser[] Normalize(IEnumerable<SecurityUser> users)
        => users.Where(user => !string.IsNullOrWhiteSpace(user.Name) && !string.IsNullOrWhiteSpace(user.PasswordHash)).ToArray();

    /// <summary>
    /// Reports problems through a null return plus LoadError instead of throwing; exception types
    /// other than the three caught ones still propagate.
    /// </summary>
    private async Task<SecurityDocument?> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        try
        {
            var json = await File.ReadAllTextAsync(FilePath, cancellationToken);
            var document = JsonSerializer.Deserialize<SecurityDocument>(json, JsonOptions);
            // Deserialize yields null when the file holds the JSON literal null.
            if (document is null)
            {
                LoadError = "The security configuration is empty.";
                return null;
            }
            // Any SchemaVersion except exactly "1.0", including a missing one, marks the file
            // unreadable rather than being migrated.
            if (!string.Equals(document.SchemaVersion, "1.0", StringComparison.Ordinal))
            {
                LoadError = $"Security configuration version '{document.SchemaVersion}' is not supported. Expected '1.0'.";
                return null;
            }
            return document;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            LoadError = error.Message;
            return null;
        }
    }

    /// <summary>
    /// The copy taken under _sync is serialized outside the lock, so readers are not blocked during
    /// file I/O.
    /// </summary>
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            // Written with the full namespace because the Directory property shadows the
            // System.IO.Directory type inside this class.
            System.IO.Directory.CreateDirectory(Directory);
            SecurityUser[] snapshot;
            lock (_sync)
                snapshot = _users.ToArray();
            var document = new SecurityDocument { Users = snapshot.ToList() };
            var json = JsonSerializer.Serialize(document, JsonOptions);
            // The full JSON is written to a side file first and then moved over users.json, so the
            // real file is replaced in one step rather than rewritten piece by piece.
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, json, cancellationToken);
            // Permissions are narrowed on the temporary file before the move and again on the
            // final path afterwards.
            RestrictToOwner(temporary);
            File.Move(temporary, FilePath, overwrite: true);
            RestrictToOwner(FilePath);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Called only on the provisioning path of InitializeAsync, right after the first save.
    /// </summary>
    private async Task WriteBootstrapFileAsync(string password, CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var contents =
            $"DrareTor Runtime bootstrap administrator\n" +
            $"User name: {Policy.BootstrapUserName}\n" +
            $"Password:  {password}\n\n" +
            $"Sign in and change this password, then delete this file. It is written once, when the security\n" +
            $"configuration is created, and is never regenerated.";
        // WriteAllTextAsync overwrites any existing bootstrap file at this path.
        await File.WriteAllTextAsync(BootstrapFilePath, contents, cancellationToken);
        RestrictToOwner(BootstrapFilePath);
    }

    private static void RestrictToOwner(string path)
    {
        // On Windows the file keeps whatever access rules it inherits; elsewhere the listed errors
        // from SetUnixFileMode are swallowed, so a failed permission change never fails a save.
        if (OperatingSystem.IsWindows())
            return;
        // Best effort: limit the file to owner read and write.
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
        }
    }
}
