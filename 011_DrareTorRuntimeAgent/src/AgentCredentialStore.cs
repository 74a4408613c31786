/*
 * Keeps the agent's credentials in memory and mirrors them to a JSON file of secret digests,
 * turning the plain-text bootstrap token into the first administrator credential when no store
 * exists. InitializeAsync or ResetAsync has to run first: they set State, which TryAuthenticate
 * and IssueAsync check before doing any work, and fill the array that every other method reads.
 * Readers hold _sync only long enough to take or swap the array reference. Each change either
 * builds a new array or mutates one credential, then SaveAsync writes a snapshot behind a separate
 * async gate. Loading problems, provisioning, reset, issue and revoke each end with an audit
 * record.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DrareTor.Runtime.Agent;

/// <summary>
/// Persists agent credentials, and nothing more.
/// <para><c>{data}/credentials.json</c> holds secret digests — never a secret — so the
/// file can be copied for backup without handing over access.</para>
/// </summary>
public sealed class AgentCredentialStore
{
    /// <summary>
    /// Supplies creation times, expiry checks and revocation stamps. It falls back to the system
    /// clock.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly object _sync = new();
    /// <summary>
    /// Lets only one SaveAsync at a time write files. It is needed because a lock statement cannot
    /// span the awaits inside SaveAsync.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Always replaced by a new array, never resized in place. A reference taken under _sync
    /// therefore keeps the same entries even after a later issue or reset.
    /// </summary>
    private AgentCredential[] _credentials = Array.Empty<AgentCredential>();

    /// <summary>
    /// Throws on a null options or audit argument. The data directory and token path are copied
    /// here once.
    /// </summary>
    public AgentCredentialStore(RuntimeAgentOptions options, AgentAuditLog audit, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        Directory = options.DataDirectory;
        BootstrapTokenPath = options.TokenFile;
        Audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Directory holding the store and the bootstrap token.</summary>
    public string Directory { get; }

    /// <summary>Where the administrator secret is written in plain text.</summary>
    public string BootstrapTokenPath { get; }

    public AgentAuditLog Audit { get; }

    public string FilePath => Path.Combine(Directory, "credentials.json");

    /// <summary>
    /// Holds the enum's default value until InitializeAsync or ResetAsync assigns it.
    /// </summary>
    public AgentCredentialStoreState State { get; private set; }

    /// <summary>
    /// Only ReadDocumentAsync sets this, so it stays null unless a load has failed.
    /// </summary>
    public string? LoadError { get; private set; }

    /// <summary>Snapshot of the loaded credentials (observation only).</summary>
    public IReadOnlyList<AgentCredential> Credentials
    {
        // Hands out the current array itself. Credentials added later do not appear in it, but a
        // revocation, which mutates an entry, does.
        get { lock (_sync) return _credentials; }
    }

    /// <summary>
    /// Loads the credential store, or — when it is absent — creates the first credential
    /// from the bootstrap token file. Safe to call again after the file is recreated.
    /// </summary>
    public async Task<AgentCredentialBootstrap> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // An existing file, readable or not, is never overwritten here. The bootstrap token is
        // only consulted when there is no store at all.
        if (File.Exists(FilePath))
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // A null result covers I/O errors, malformed JSON, a JSON null and a wrong schema
            // version, and LoadError says which one it was.
            if (document is null)
            {
                State = AgentCredentialStoreState.Corrupt;
                await Audit.RecordAsync(AgentAuditRecord.Now("system", "system", "AgentCredentialStoreUnreadable",
                    "credentials", 500, LoadError ?? "The credential store could not be read."), cancellationToken)
                    .ConfigureAwait(false);
                return new AgentCredentialBootstrap(State, null, null, LoadError);
            }

            lock (_sync)
            {
                // Entries without an id or digest are dropped silently. A file holding only such
                // entries therefore loads as empty rather than corrupt.
                _credentials = document.Credentials
                    .Where(item => !string.IsNullOrWhiteSpace(item.Id)
                        && !string.IsNullOrWhiteSpace(item.SecretHash))
                    .ToArray();
            }
            State = AgentCredentialStoreState.Loaded;

            // An empty store still counts as Loaded, but TryAuthenticate finds nothing to match,
            // so every request is rejected until a reset.
            if (_credentials.Length == 0)
            {
                await Audit.RecordAsync(AgentAuditRecord.Now("system", "system", "AgentCredentialStoreEmpty",
                    "credentials", 401,
                    "The credential store contains no usable credential; run the agent with --reset-credentials."),
                    cancellationToken).ConfigureAwait(false);
            }
            // A load never returns a credential name or secret.
            return new AgentCredentialBootstrap(State, null, null, null);
        }

        // First start (or store deleted): reuse the secret from the bootstrap token file
        // when it is long enough, or mint one.
        string? adopted = null;
        if (File.Exists(BootstrapTokenPath))
        {
            // Trimming removes the trailing newline that WriteBootstrapTokenAsync appends, so a
            // token this store wrote earlier is adopted unchanged.
            adopted = (await File.ReadAllTextAsync(BootstrapTokenPath, cancellationToken).ConfigureAwait(false)).Trim();
        }

        // For example, a 40-character token is adopted as the administrator secret. A 20-character
        // token, or a missing file, leads to a newly generated secret instead.
        bool usable = adopted is not null && adopted.Length >= 32;
        string secret = usable ? adopted! : AgentSecretHasher.NewSecret();
        var credential = new AgentCredential
        {
            Id = "credential_administrator",
            Name = "administrator",
            SecretHash = AgentSecretHasher.Hash(secret),
            SecretPrefix = AgentSecretHasher.Prefix(secret),
            Capabilities = AgentCapabilityNames.Format(AgentCapability.All),
            CreatedAtUtc = _time.GetUtcNow()
        };
        lock (_sync) { _credentials = new[] { credential }; }
        // The store is saved before the token is rewritten. On the next start, the store file's
        // existence alone decides that the token is not read again.
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        // Rewritten even when the token was adopted, so the file ends up as the trimmed secret, a
        // newline and owner-only permissions.
        await WriteBootstrapTokenAsync(secret, cancellationToken).ConfigureAwait(false);
        State = AgentCredentialStoreState.Provisioned;

        await Audit.RecordAsync(AgentAuditRecord.Now("system", "system", "AgentCredentialProvisioned",
            credential.Name, 201,
            usable ? "Adopted the existing bootstrap token as the administrator credential."
                : "Created the administrator credential; the secret is in the bootstrap token file."),
            cancellationToken).ConfigureAwait(false);

        // The cleartext is returned only for a generated secret. An adopted one already sits in
        // the token file.
        return new AgentCredentialBootstrap(State, credential.Name, usable ? null : secret, null);
    }

    /// <summary>
    /// Command-line recovery: replaces the whole store with a fresh administrator
    /// credential, invalidating every previous secret.
    /// </summary>
    public async Task<AgentCredentialBootstrap> ResetAsync(CancellationToken cancellationToken = default)
    {
        // Ignores both the existing file and the token, so this works even when the store is
        // Corrupt.
        string secret = AgentSecretHasher.NewSecret();
        var credential = new AgentCredential
        {
            Id = "credential_administrator",
            Name = "administrator",
            SecretHash = AgentSecretHasher.Hash(secret),
            SecretPrefix = AgentSecretHasher.Prefix(secret),
            Capabilities = AgentCapabilityNames.Format(AgentCapability.All),
            CreatedAtUtc = _time.GetUtcNow()
        };
        // Discards every earlier credential, issued and revoked alike.
        lock (_sync) { _credentials = new[] { credential }; }
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        await WriteBootstrapTokenAsync(secret, cancellationToken).ConfigureAwait(false);
        // Clears a Corrupt state, after which authentication and issuing are accepted again.
        State = AgentCredentialStoreState.Provisioned;

        await Audit.RecordAsync(AgentAuditRecord.Now("system", "system", "AgentCredentialReset",
            credential.Name, 200,
            "Every credential was replaced by an offline reset; previous secrets no longer authenticate."),
            cancellationToken).ConfigureAwait(false);
        // Unlike InitializeAsync, this always returns the new secret.
        return new AgentCredentialBootstrap(State, credential.Name, secret, null);
    }

    /// <summary>
    /// Matches a secret against the store. There is deliberately no short-circuit after a
    /// match: the same comparisons run regardless of which credential authenticated.
    /// </summary>
    public bool TryAuthenticate(string? secret, out AgentCredential? credential)
    {
        credential = null;
        // A corrupt store refuses all secrets, even though its array may still hold credentials
        // from an earlier successful load.
        if (string.IsNullOrWhiteSpace(secret) || State == AgentCredentialStoreState.Corrupt)
        {
            return false;
        }

        var now = _time.GetUtcNow();
        // Hashed once outside the lock. Each stored digest is then compared with it through
        // HashEquals.
        string digest = AgentSecretHasher.Hash(secret);
        AgentCredential? matched = null;
        lock (_sync)
        {
            foreach (var item in _credentials)
            {
                // When several usable entries match, the last one in array order is the one
                // returned.
                if (AgentSecretHasher.HashEquals(item.SecretHash, digest) && item.IsUsableAt(now))
                {
                    matched = item;
                }
            }
        }
        if (matched is null)
        {
            return false;
        }

        credential = matched;
        // Last use is kept in memory only; the store file is not rewritten per request.
        RecordUse(matched, now);
        return true;
    }

    /// <summary>
    /// Issues a new credential with exactly the selected capabilities. Returns the
    /// cleartext secret once; only its digest is stored.
    /// </summary>
    public async Task<(AgentCredential? Credential, string? Secret, string? Error)> IssueAsync(
        string name, AgentCapability capabilities, TimeSpan? lifetime,
        string actorId = "system", string actorName = "system", CancellationToken cancellationToken = default)
    {
        // A null name becomes empty and then fails the length check.
        string trimmed = (name ?? string.Empty).Trim();
        // For example, "  ops-1  " trims to five characters and passes, "ops team" fails on its
        // inner space, and "ab" is too short.
        if (trimmed.Length is < 3 or > 64 || trimmed.Any(char.IsWhiteSpace))
        {
            return (null, null, "A credential name must be 3-64 characters without whitespace.");
        }
        if (capabilities == AgentCapability.None)
        {
            return (null, null, "At least one capability is required.");
        }
        if (State == AgentCredentialStoreState.Corrupt)
        {
            return (null, null, "The credential store could not be read; run the agent with --reset-credentials.");
        }

        lock (_sync)
        {
            // Names are compared ignoring case, so "Ops" collides with an existing "ops". Revoked
            // credentials still hold their names.
            if (_credentials.Any(item => string.Equals(item.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
            {
                return (null, null, $"A credential named '{trimmed}' already exists.");
            }
        }

        string secret = AgentSecretHasher.NewSecret();
        var now = _time.GetUtcNow();
        var credential = new AgentCredential
        {
            Id = "credential_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
            Name = trimmed,
            SecretHash = AgentSecretHasher.Hash(secret),
            SecretPrefix = AgentSecretHasher.Prefix(secret),
            Capabilities = AgentCapabilityNames.Format(capabilities),
            CreatedAtUtc = now,
            ExpiresAtUtc = lifetime is { } span && span > TimeSpan.Zero ? now.Add(span) : null
        };
        lock (_sync) { _credentials = _credentials.Append(credential).ToArray(); }
        await SaveAsync(cancellationToken).ConfigureAwait(false);

        await Audit.RecordAsync(AgentAuditRecord.Now(actorId, actorName, "AgentCredentialIssued",
            credential.Name, 201,
            $"Capabilities: {credential.Capabilities}; expires: {(credential.ExpiresAtUtc?.ToString("O") ?? "never")}."),
            cancellationToken).ConfigureAwait(false);
        // This is the only place the cleartext secret leaves the store; only its digest is saved.
        return (credential, secret, null);
    }

    /// <summary>Revokes one credential. Revoked credentials stay in the store.</summary>
    public async Task<(bool Changed, string? Error)> RevokeAsync(
        string id, string actorId, string actorName = "system", CancellationToken cancellationToken = default)
    {
        AgentCredential? credential;
        // Ids are matched exactly, including case.
        lock (_sync) { credential = _credentials.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal)); }
        if (credential is null)
        {
            return (false, $"Credential '{id}' was not found.");
        }
        // Revoking twice reports an error instead of restamping the revocation time.
        if (credential.RevokedAtUtc is not null)
        {
            return (false, $"Credential '{credential.Name}' is already revoked.");
        }
        // Never leave the running agent unadministrable by accident.
        if (credential.ResolveCapabilities().HasFlag(AgentCapability.Administer) &&
            _credentials.Count(item => item.IsUsableAt(_time.GetUtcNow()) &&
                                       item.ResolveCapabilities().HasFlag(AgentCapability.Administer)) <= 1)
        {
            // For example, with two usable credentials holding Administer, revoking one passes
            // because the count is 2. With only one, the count is 1 and the revocation is refused.
            // Expired or revoked administrators are not counted, and a credential without
            // Administer skips the check entirely.
            return (false, "The last credential that can administer the agent cannot be revoked.");
        }

        // Mutates the shared instance in place, so arrays already handed out by Credentials see
        // the revocation.
        credential.RevokedAtUtc = _time.GetUtcNow();
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        await Audit.RecordAsync(AgentAuditRecord.Now(actorId, actorName, "AgentCredentialRevoked",
            credential.Name, 200, "Revoked by an administrator."), cancellationToken)
            .ConfigureAwait(false);
        return (true, null);
    }

    /// <summary>
    /// Each entry is checked against the clock at the moment it is examined.
    /// </summary>
    public bool HasUsableCredential() => Credentials.Any(item => item.IsUsableAt(_time.GetUtcNow()));

    private void RecordUse(AgentCredential credential, DateTimeOffset now)
    {
        credential.LastUsedAtUtc = now;
    }

    private async Task<AgentCredentialDocument?> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        try
        {
            string text = await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false);
            // Uses the same serializer options as SaveAsync, so what one writes the other reads.
            var document = JsonSerializer.Deserialize<AgentCredentialDocument>(text, AgentSecretHasher.JsonOptions);
            if (document is null)
            {
                LoadError = "The credential store is empty.";
                return null;
            }
            // Only the exact string "1.0" is accepted. A missing version is rejected as
            // unsupported.
            if (!string.Equals(document.SchemaVersion, "1.0",
                    StringComparison.Ordinal))
            {
                LoadError = $"Credential store version '{document.SchemaVersion}' is not supported. " +
                            "Expected '1.0'.";
                return null;
            }
            return document;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors become a Corrupt load. Any other exception
            // propagates out of InitializeAsync.
            LoadError = ex.Message;
            return null;
        }
    }

    /// <summary>Atomic write: temp file + rename, owner-only on Unix.</summary>
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // If the token is cancelled while waiting here, nothing is written and the gate is not
        // taken, so the finally block's Release is never reached.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Creates the data directory on first save; it does nothing if the directory exists.
            System.IO.Directory.CreateDirectory(Directory);
            AgentCredential[] snapshot;
            // Copies under the lock so that serialization and file I/O run without holding _sync.
            lock (_sync) { snapshot = _credentials.ToArray(); }

            var document = new AgentCredentialDocument
            {
                Credentials = snapshot.ToList()
            };
            string text = JsonSerializer.Serialize(document, AgentSecretHasher.JsonOptions);
            // A single fixed temporary name is only workable because _writeGate keeps two saves
            // from writing it at once.
            string temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, text, cancellationToken).ConfigureAwait(false);
            RestrictToOwner(temporary);
            // The rename replaces the store in one step, so a reader sees either the old or the
            // new file, never a partial write.
            File.Move(temporary, FilePath, overwrite: true);
            RestrictToOwner(FilePath);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Not guarded by _writeGate; its callers invoke it right after their own save.
    /// </summary>
    private async Task WriteBootstrapTokenAsync(string secret, CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(Directory);
        string temporary = BootstrapTokenPath + ".tmp";
        await File.WriteAllTextAsync(temporary, secret + Environment.NewLine, cancellationToken).ConfigureAwait(false);
        RestrictToOwner(temporary);
        File.Move(temporary, BootstrapTokenPath, overwrite: true);
        RestrictToOwner(BootstrapTokenPath);
    }

    private static void RestrictToOwner(string path)
    {
        // On Windows the file keeps whatever access the directory grants.
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            // Owner read and write only, that is mode 0600.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Best-effort: the directory's own permissions still apply.
        }
    }
}
