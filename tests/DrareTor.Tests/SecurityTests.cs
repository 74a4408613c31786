/*
 * Tests the security layer directly against a store directory that is unique to each test.
 * OpenStoreAsync opens a SecurityStore on that directory and initializes it, so a second call
 * reloads what the first one saved, like a restart. RuntimeSessionStore, OneTimeCodeStore and
 * SecurityAuthorizer are built on top of a store or a policy to test sessions, console links and
 * permission checks.
 */
using DrareTor.Security;

namespace DrareTor.Tests;

public sealed class SecurityTests : IDisposable
{
    /// <summary>
    /// A low iteration count keeps password hashing fast. The rehash test derives a stronger policy
    /// from it with a record `with` expression.
    /// </summary>
    private static readonly SecurityPolicy Policy = new() { PasswordIterations = 1_000 };
    private const string Password = "correct-horse-battery";
    /// <summary>
    /// The directory exists only once a store writes to it, which is why Dispose checks for it
    /// first.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "draretor-security-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    private async Task<SecurityStore> OpenStoreAsync(SecurityPolicy? policy = null)
    {
        var store = new SecurityStore(_directory, policy ?? Policy);
        await store.InitializeAsync();
        return store;
    }

    private static async Task<SecurityUser> CreateAsync(SecurityStore store, string name, string role, IEnumerable<string>? resources = null, string permissions = "")
    {
        // Creation returns a user or an error text, and the error becomes the failure message.
        var (user, error) = await store.CreateUserAsync(name, Password, [role], resources, permissions);
        Assert.True(user is not null, error);
        return user!;
    }

    [Fact]
    public async Task FirstStart_ProvisionsBootstrapAdministrator_ThenLoads()
    {
        var store = new SecurityStore(_directory, Policy);
        // On an empty directory the first initialization provisions the administrator. It writes
        // the users file and a bootstrap file that holds the generated password.
        var outcome = await store.InitializeAsync();

        Assert.Equal(SecurityStoreState.Provisioned, outcome.State);
        Assert.Equal("administrator", outcome.UserName);
        Assert.True(File.Exists(store.FilePath));
        Assert.Contains(outcome.Password!, await File.ReadAllTextAsync(store.BootstrapFilePath));
        var signIn = await store.AuthenticateAsync("administrator", outcome.Password!);
        Assert.Equal(AuthenticationOutcome.Succeeded, signIn.Outcome);
        Assert.True(signIn.User!.ResolvePermissions().HasFlag(RuntimePermission.ManageUsers));

        // A second store on the same directory loads the saved users and returns no password.
        var again = await new SecurityStore(_directory, Policy).InitializeAsync();
        Assert.Equal(SecurityStoreState.Loaded, again.State);
        Assert.Null(again.Password);
    }

    [Fact]
    public async Task CorruptUsersFile_IsReported_NotOverwritten()
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, "users.json");
        // Writes invalid JSON where the store expects its users file.
        await File.WriteAllTextAsync(path, "{ not json");

        var store = new SecurityStore(_directory, Policy);
        var outcome = await store.InitializeAsync();

        Assert.Equal(SecurityStoreState.Corrupt, outcome.State);
        Assert.NotNull(outcome.Error);
        // A corrupt file is reported and left untouched, and no bootstrap administrator is
        // provisioned over it.
        Assert.Equal("{ not json", await File.ReadAllTextAsync(path));
        Assert.False(File.Exists(store.BootstrapFilePath));
        // While corrupt, the store refuses both sign-in and user creation.
        Assert.Equal(AuthenticationOutcome.Rejected, (await store.AuthenticateAsync("administrator", Password)).Outcome);
        Assert.NotNull((await store.CreateUserAsync("someone", Password, [SecurityRoles.Viewer])).Error);
    }

    [Fact]
    public async Task SignIn_RightPasswordSucceeds_WrongIsRejected_RepeatedFailuresLock()
    {
        var store = await OpenStoreAsync();
        await CreateAsync(store, "olga", SecurityRoles.Operator);

        // User names match without regard to case, and an unknown user is Rejected like a wrong
        // password.
        Assert.Equal(AuthenticationOutcome.Succeeded, (await store.AuthenticateAsync("OLGA", Password)).Outcome);
        Assert.Equal(AuthenticationOutcome.Rejected, (await store.AuthenticateAsync("olga", "wrong-password!")).Outcome);
        Assert.Equal(AuthenticationOutcome.Rejected, (await store.AuthenticateAsync("nobody", Password)).Outcome);

        // One wrong attempt has already happened, so this loop brings the total to
        // MaxFailedAttempts. With a limit of 5, for example, that is 1 + 4.
        for (var attempt = 1; attempt < Policy.MaxFailedAttempts; attempt++)
            await store.AuthenticateAsync("olga", "wrong-password!");
        var locked = await store.AuthenticateAsync("olga", Password);
        Assert.Equal(AuthenticationOutcome.Locked, locked.Outcome);

        // The lockout survives a restart: it is saved with the account.
        var reopened = await OpenStoreAsync();
        Assert.Equal(AuthenticationOutcome.Locked, (await reopened.AuthenticateAsync("olga", Password)).Outcome);
    }

    [Fact]
    public async Task SignIn_RehashesAPasswordStoredWithFewerIterations()
    {
        var store = await OpenStoreAsync();
        var user = await CreateAsync(store, "olga", SecurityRoles.Operator);
        var oldHash = user.PasswordHash;

        // A store opened with 2,000 iterations finds the stored 1,000-iteration hash outdated and
        // rehashes it during a successful sign-in.
        var stronger = await OpenStoreAsync(Policy with { PasswordIterations = 2_000 });
        var result = await stronger.AuthenticateAsync("olga", Password);

        Assert.Equal(AuthenticationOutcome.Succeeded, result.Outcome);
        Assert.NotEqual(oldHash, result.User!.PasswordHash);
        Assert.False(PasswordHasher.NeedsRehash(result.User.PasswordHash, 2_000));
        // A store back on 1,000 iterations still verifies the saved 2,000-iteration hash.
        Assert.Equal(AuthenticationOutcome.Succeeded, (await (await OpenStoreAsync()).AuthenticateAsync("olga", Password)).Outcome);
    }

    [Fact]
    public async Task UserAdministration_CreateChangeRolesPasswordAndEnabled()
    {
        var store = await OpenStoreAsync();
        var user = await CreateAsync(store, "victor", SecurityRoles.Viewer);
        Assert.False(user.ResolvePermissions().HasFlag(RuntimePermission.Control));

        Assert.True((await store.SetRolesAsync(user.Id, [SecurityRoles.Operator])).Ok);
        // The user object returned at creation reflects the new roles without being looked up
        // again.
        Assert.True(user.ResolvePermissions().HasFlag(RuntimePermission.Control));

        Assert.True((await store.SetPasswordAsync(user.Id, "another-long-password")).Ok);
        Assert.Equal(AuthenticationOutcome.Rejected, (await store.AuthenticateAsync("victor", Password)).Outcome);
        Assert.Equal(AuthenticationOutcome.Succeeded, (await store.AuthenticateAsync("victor", "another-long-password")).Outcome);

        Assert.True((await store.SetEnabledAsync(user.Id, false)).Ok);
        // A disabled account is Rejected even with the right password, and enabling it restores
        // sign-in.
        Assert.Equal(AuthenticationOutcome.Rejected, (await store.AuthenticateAsync("victor", "another-long-password")).Outcome);
        Assert.True((await store.SetEnabledAsync(user.Id, true)).Ok);
        Assert.Equal(AuthenticationOutcome.Succeeded, (await store.AuthenticateAsync("victor", "another-long-password")).Outcome);

        var reloaded = await OpenStoreAsync();
        Assert.True(reloaded.TryFindByName("victor", out var persisted));
        // The role change persisted, because a fresh store reloads only Operator.
        Assert.Equal([SecurityRoles.Operator], persisted.Roles);
    }

    [Fact]
    public async Task UserAdministration_RefusesBadInput_AndGuardsTheLastAdministrator()
    {
        var store = await OpenStoreAsync();
        // These are refused in turn: a too-short name, a too-short password, an unknown role, an
        // unknown permission name, and a name that differs from the existing administrator only by
        // case.
        Assert.NotNull((await store.CreateUserAsync("ab", Password, [SecurityRoles.Viewer])).Error);
        Assert.NotNull((await store.CreateUserAsync("shorty", "short", [SecurityRoles.Viewer])).Error);
        Assert.NotNull((await store.CreateUserAsync("rolf", Password, ["superuser"])).Error);
        Assert.NotNull((await store.CreateUserAsync("perm", Password, [SecurityRoles.Viewer], permissions: "Runtime.Fly")).Error);
        Assert.NotNull((await store.CreateUserAsync("Administrator", Password, [SecurityRoles.Viewer])).Error);

        Assert.True(store.TryFindByName("administrator", out var admin));
        // The only administrator can be neither disabled nor moved to another role.
        Assert.False((await store.SetEnabledAsync(admin.Id, false)).Ok);
        Assert.False((await store.SetRolesAsync(admin.Id, [SecurityRoles.Engineer])).Ok);

        await CreateAsync(store, "second-admin", SecurityRoles.Administrator);
        // Once a second administrator exists, the first can be disabled.
        Assert.True((await store.SetEnabledAsync(admin.Id, false)).Ok);
    }

    [Fact]
    public async Task Sessions_ResolveByToken_CarryPermissions_ExpireAndRevoke()
    {
        var store = await OpenStoreAsync();
        var user = await CreateAsync(store, "olga", SecurityRoles.Operator);
        var sessions = new RuntimeSessionStore(store);
        var now = DateTimeOffset.UtcNow;

        var session = sessions.Create(user, SecurityAuthenticationMethod.Session, now);
        // The method passed to TryResolve is the one the resolved session reports, here Cookie
        // instead of the Session it was created with.
        Assert.True(sessions.TryResolve(session.Token, now.AddMinutes(1), SecurityAuthenticationMethod.Cookie, false, out var principal, out var resolved));
        Assert.Equal("olga", principal!.UserName);
        Assert.Equal(SecurityRoles.Resolve([SecurityRoles.Operator]), principal.Permissions);
        Assert.Equal(SecurityAuthenticationMethod.Cookie, resolved!.Method);
        Assert.False(sessions.TryResolve("not-a-token", now, SecurityAuthenticationMethod.Token, false, out _, out _));

        // Idle: more than the idle timeout since the last use ends the session for good.
        Assert.False(sessions.TryResolve(session.Token, now.AddMinutes(1) + Policy.SessionIdleTimeout + TimeSpan.FromSeconds(1), SecurityAuthenticationMethod.Token, false, out _, out _));
        // The idle expiry above ended the session for good, so a time that would otherwise be
        // within the timeout no longer resolves.
        Assert.False(sessions.TryResolve(session.Token, now.AddMinutes(2), SecurityAuthenticationMethod.Token, false, out _, out _));

        // Absolute: kept warm, the session still ends at its absolute timeout.
        var warm = sessions.Create(user, SecurityAuthenticationMethod.Session, now);
        // Using the session every 20 minutes keeps it from going idle, assuming 20 minutes is
        // shorter than the idle timeout.
        for (var at = now; at < now + Policy.SessionAbsoluteTimeout; at += TimeSpan.FromMinutes(20))
            Assert.True(sessions.TryResolve(warm.Token, at, SecurityAuthenticationMethod.Token, false, out _, out _));
        // The absolute limit excludes its end: resolving exactly at creation plus
        // SessionAbsoluteTimeout fails.
        Assert.False(sessions.TryResolve(warm.Token, now + Policy.SessionAbsoluteTimeout, SecurityAuthenticationMethod.Token, false, out _, out _));

        var revoked = sessions.Create(user, SecurityAuthenticationMethod.Session, now);
        Assert.True(sessions.Revoke(revoked.Token));
        Assert.False(sessions.TryResolve(revoked.Token, now, SecurityAuthenticationMethod.Token, false, out _, out _));

        // A disabled account's session no longer resolves.
        var live = sessions.Create(user, SecurityAuthenticationMethod.Session, now);
        // Disabling the account ends its existing sessions, as the next resolve shows.
        await store.SetEnabledAsync(user.Id, false);
        Assert.False(sessions.TryResolve(live.Token, now, SecurityAuthenticationMethod.Token, false, out _, out _));
    }

    [Fact]
    public void ConsoleLink_RedeemsOnce_IntoALoopbackOnlySessionWithItsScope()
    {
        var now = DateTimeOffset.UtcNow;
        var codes = new OneTimeCodeStore(Policy.ConsoleLinkLifetime);
        // Permission names are given as a comma-separated list and parsed into one flag set.
        Assert.True(RuntimePermissionNames.TryParse("Runtime.View, Runtime.ViewHistory", out var scope, out _));
        var code = codes.Issue(now, scope);

        // Redeem returns the code's scope the first time and null after that.
        Assert.Equal(RuntimePermission.View | RuntimePermission.ViewHistory, codes.Redeem(code, now));
        Assert.Null(codes.Redeem(code, now));
        // A code redeemed exactly at its lifetime has expired.
        Assert.Null(codes.Redeem(codes.Issue(now), now + Policy.ConsoleLinkLifetime));

        // The store is never initialized here, because a console session belongs to no user
        // account.
        var sessions = new RuntimeSessionStore(new SecurityStore(_directory, Policy));
        var console = sessions.CreateConsoleSession(now, scope);
        // A console session resolves only with the final flag set to true, and its principal is
        // marked as the local console with only the issued scope.
        Assert.True(sessions.TryResolve(console.Token, now, SecurityAuthenticationMethod.Cookie, true, out var principal, out _));
        Assert.True(principal!.IsLocalConsole);
        Assert.False(principal.Has(RuntimePermission.Control));
        // After the first resolution, the token resolves with neither value of the flag.
        Assert.False(sessions.TryResolve(console.Token, now, SecurityAuthenticationMethod.Cookie, false, out _, out _));
        Assert.False(sessions.TryResolve(console.Token, now, SecurityAuthenticationMethod.Cookie, true, out _, out _));
    }

    [Fact]
    public async Task Authorizer_RoleGrants_ResourceGrantsNarrow_MissingPermissionRefused()
    {
        var store = await OpenStoreAsync();
        var sessions = new RuntimeSessionStore(store);
        var authorizer = new SecurityAuthorizer();
        var now = DateTimeOffset.UtcNow;
        SecurityPrincipal PrincipalOf(SecurityUser user)
        {
            var session = sessions.Create(user, SecurityAuthenticationMethod.Session, now);
            Assert.True(sessions.TryResolve(session.Token, now, SecurityAuthenticationMethod.Token, false, out var principal, out _));
            return principal!;
        }

        var boiler = PrincipalOf(await CreateAsync(store, "boiler-op", SecurityRoles.Operator, ["tag:boiler*"]));
        // The resource grant "tag:boiler*" admits Boiler-1.Temp in spite of the case difference
        // and excludes pump-1, but runtime-level View is still allowed.
        Assert.True(authorizer.Authorize(boiler, RuntimePermission.Control, SecurityResource.Tag("Boiler-1.Temp")).IsAllowed);
        Assert.False(authorizer.Authorize(boiler, RuntimePermission.Control, SecurityResource.Tag("pump-1")).IsAllowed);
        Assert.True(authorizer.Authorize(boiler, RuntimePermission.View, SecurityResource.Runtime).IsAllowed);
        Assert.False(authorizer.Covers(boiler, SecurityResource.Tag("pump-1")));

        var viewer = PrincipalOf(await CreateAsync(store, "watcher", SecurityRoles.Viewer));
        // A viewer with no resource grants may view any tag.
        Assert.True(authorizer.Authorize(viewer, RuntimePermission.View, SecurityResource.Tag("pump-1")).IsAllowed);
        // Require throws instead of returning a result, and the message names the missing
        // permission.
        var denied = Assert.Throws<SecurityDeniedException>(() => authorizer.Require(viewer, RuntimePermission.Control, SecurityResource.Tag("pump-1")));
        Assert.Contains("Runtime.Control", denied.Message);
        // A null principal is refused.
        Assert.False(authorizer.Authorize(null, RuntimePermission.View).IsAllowed);

        // The extra permission is accepted without the "Runtime." prefix and adds only
        // AcknowledgeAlarm.
        var historian = PrincipalOf(await CreateAsync(store, "historian", SecurityRoles.Viewer, permissions: "AcknowledgeAlarm"));
        Assert.True(authorizer.Authorize(historian, RuntimePermission.AcknowledgeAlarm).IsAllowed);
        Assert.False(authorizer.Authorize(historian, RuntimePermission.ManageTags).IsAllowed);
    }
}
