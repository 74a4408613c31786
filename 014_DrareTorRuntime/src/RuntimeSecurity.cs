/*
 * Authenticates runtime HTTP requests and gates endpoints by permission. RuntimeSecurityState
 * bundles the shared security services. The authentication handler turns a bearer token or session
 * cookie into a SecurityPrincipal, stores it and any session in HttpContext.Items, and issues a
 * claims ticket. The extension methods read those Items back, and RuntimePermissionFilter passes
 * the stored principal to the authorizer, audits refusals and answers 403. The filter relies on
 * the handler having run earlier in the same request; otherwise it hands the authorizer a null
 * principal.
 */
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using DrareTor.Security;

namespace DrareTor.Runtime;

/// <summary>
/// Keeps each service reference exactly as passed to the constructor; its only logic is the
/// loopback test.
/// </summary>
public sealed class RuntimeSecurityState
{
    public RuntimeSecurityState(
        SecurityStore users,
        RuntimeSessionStore sessions,
        SecurityAuthorizer authorizer,
        SecurityPolicy policy,
        ISecurityAuditSink audit,
        string controlToken,
        LoginThrottle throttle,
        OneTimeCodeStore consoleLinks)
    {
        Users = users;
        Sessions = sessions;
        Authorizer = authorizer;
        Policy = policy;
        Audit = audit;
        ControlToken = controlToken;
        Throttle = throttle;
        ConsoleLinks = consoleLinks;
    }

    public SecurityStore Users { get; }

    public RuntimeSessionStore Sessions { get; }

    public SecurityAuthorizer Authorizer { get; }

    public SecurityPolicy Policy { get; }

    public ISecurityAuditSink Audit { get; }

    public string ControlToken { get; }

    public LoginThrottle Throttle { get; }

    public OneTimeCodeStore ConsoleLinks { get; }

    /// <summary>
    /// A null address, such as a connection with no known remote IP, counts as not loopback.
    /// </summary>
    public static bool IsLoopback(IPAddress? address)
        => address is not null && IPAddress.IsLoopback(address);
}

public sealed class RuntimeAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly RuntimeSecurityState _security;

    public RuntimeAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        Microsoft.Extensions.Logging.ILoggerFactory logger,
        UrlEncoder encoder,
        RuntimeSecurityState security)
        : base(options, logger, encoder)
    {
        _security = security;
    }

    /// <summary>
    /// Checks run in a fixed order: control token, then bearer session token, then session cookie.
    /// A bearer token that resolves to nothing does not end the request, so the cookie is still
    /// tried. NoResult rather than Fail leaves anonymous endpoints and other schemes free to
    /// proceed.
    /// </summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var now = DateTimeOffset.UtcNow;
        var loopback = RuntimeSecurityState.IsLoopback(Context.Connection.RemoteIpAddress);

        if (TryReadBearerToken(out var token))
        {
            // The control token yields the local console identity only over loopback. From any
            // other address the same string falls through to an ordinary session lookup.
            if (loopback && IsControlToken(token))
                return Task.FromResult(Ticket(SecurityPrincipal.LocalConsole(), session: null));

            if (_security.Sessions.TryResolve(
                    token,
                    now,
                    SecurityAuthenticationMethod.Token,
                    loopback,
                    out var tokenPrincipal,
                    out var tokenSession))
            {
                return Task.FromResult(Ticket(tokenPrincipal, tokenSession));
            }
        }

        if (Context.Request.Cookies.TryGetValue("draretor.session", out var cookie)
            && _security.Sessions.TryResolve(
                cookie,
                now,
                SecurityAuthenticationMethod.Cookie,
                loopback,
                out var principal,
                out var session))
        {
            return Task.FromResult(Ticket(principal, session));
        }

        return Task.FromResult(AuthenticateResult.NoResult());
    }

    /// <summary>
    /// An empty configured token turns the control path off entirely. Unequal byte lengths return
    /// false at once, and equal lengths are compared with FixedTimeEquals, so the time taken does
    /// not depend on where the bytes first differ.
    /// </summary>
    private bool IsControlToken(string? supplied)
    {
        var expected = _security.ControlToken;
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(supplied))
            return false;

        var left = System.Text.Encoding.UTF8.GetBytes(expected);
        var right = System.Text.Encoding.UTF8.GetBytes(supplied);
        return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
    }

    /// <summary>
    /// Only the first Authorization value is read, and the scheme prefix is matched ignoring case.
    /// For example, "bearer abc " yields "abc", while "Bearer    " trims to empty and returns
    /// false.
    /// </summary>
    private bool TryReadBearerToken(out string? token)
    {
        token = null;
        var header = Context.Request.Headers.Authorization.FirstOrDefault();
        if (header is null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return false;

        token = header["Bearer ".Length..].Trim();
        return token.Length > 0;
    }

    private AuthenticateResult Ticket(SecurityPrincipal principal, RuntimeSession? session)
    {
        // These Items entries are what the extension methods and RuntimePermissionFilter read
        // later in the same request.
        Context.Items["DrareTor.Security.Principal"] = principal;
        // Control-token logins pass a null session, so no session entry is written for them.
        if (session is not null)
            Context.Items["DrareTor.Security.Session"] = session;

        // No role claims are added even though roleType is set, so role-based checks against this
        // identity find no roles.
        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, principal.UserId),
            new Claim(ClaimTypes.Name, principal.UserName),
            new Claim("draretor:method", principal.Method.ToString())
        };
        var identity = new ClaimsIdentity(claims, authenticationType: "DrareTor.Runtime", nameType: ClaimTypes.Name, roleType: ClaimTypes.Role);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }
}

public static class HttpContextSecurityExtensions
{
    public static SecurityPrincipal? GetSecurityPrincipal(this HttpContext context)
        => context.Items.TryGetValue("DrareTor.Security.Principal", out var value) ? value as SecurityPrincipal : null;

    public static RuntimeSession? GetRuntimeSession(this HttpContext context)
        => context.Items.TryGetValue("DrareTor.Security.Session", out var value) ? value as RuntimeSession : null;

    /// <summary>
    /// Whatever permission the caller actually needed, the exception always reports View on Runtime
    /// as the denied permission.
    /// </summary>
    public static SecurityPrincipal RequireSecurityPrincipal(this HttpContext context)
        => context.GetSecurityPrincipal()
           ?? throw new SecurityDeniedException(null, RuntimePermission.View, SecurityResource.Runtime, "The request carried no valid identity.");
}

public sealed class RuntimePermissionFilter : IEndpointFilter
{
    private readonly RuntimePermission _permission;

    public RuntimePermissionFilter(RuntimePermission permission)
    {
        _permission = permission;
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        // The state is resolved from request services on every call, and GetRequiredService throws
        // if it was never registered.
        var security = http.RequestServices.GetRequiredService<RuntimeSecurityState>();
        var principal = http.GetSecurityPrincipal();
        var decision = security.Authorizer.Authorize(principal, _permission, SecurityResource.Runtime);
        if (decision.IsAllowed)
            return await next(context);

        // A denied request is audited with who asked and what was refused. The response carries
        // the permission NAME and a reason — never a secret and never a stack trace.
        await security.Audit.RecordAsync(
            new SecurityAuditEvent(
                DateTimeOffset.UtcNow,
                principal?.AuditName ?? "anonymous",
                "SecurityAuthorizationDenied",
                $"{http.Request.Method} {http.Request.Path}",
                decision.Reason),
            http.RequestAborted);

        return Microsoft.AspNetCore.Http.Results.Json(
            new
            {
                error = "Forbidden",
                reason = decision.Reason,
                required = RuntimePermissionNames.ToNames(_permission)
            },
            statusCode: StatusCodes.Status403Forbidden);
    }
}
