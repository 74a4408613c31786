/*
 * Authenticates each request by a bearer secret before the rest of the pipeline runs. Endpoints
 * marked anonymous, the live probe path, and every request when the middleware is built with
 * public surface only all skip the check. Failures pass through a per-source throttle whose answer
 * decides whether the refusal is audited. A source that is already throttled gets 429 before any
 * secret is read. On success an AgentPrincipal is stored in the context items for later handlers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace DrareTor.Runtime.Agent;

public sealed class AgentAuthenticationMiddleware
{
    private readonly RequestDelegate _next;
    private readonly AgentCredentialStore _credentials;
    private readonly AgentAuditLog _audit;
    private readonly AgentAuthenticationThrottle _throttle;
    /// <summary>
    /// When true, IsPublic returns true for every request, so no credential is checked at all.
    /// </summary>
    private readonly bool _publicSurfaceOnly;

    public AgentAuthenticationMiddleware(RequestDelegate next, AgentCredentialStore credentials, AgentAuditLog audit, AgentAuthenticationThrottle throttle, bool publicSurfaceOnly = false)
    {
        _next = next; _credentials = credentials; _audit = audit; _throttle = throttle; _publicSurfaceOnly = publicSurfaceOnly;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (IsPublic(context))
        {
            await _next(context);
            return;
        }

        // Every request without a known remote address reaches the throttle under the same
        // "unknown" key.
        string source = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The throttle is checked before the secret, so a throttled source gets 429 even when it
        // sends a valid credential.
        if (_throttle.IsThrottled(source, now))
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            context.Response.Headers.RetryAfter = "10";
            await context.Response.WriteAsJsonAsync(new { error = "Too many failed authentication attempts." });
            return;
        }

        if (!TryReadBearer(context.Request.Headers.Authorization.FirstOrDefault(), out string secret) ||
            !_credentials.TryAuthenticate(secret, out AgentCredential? credential))
        {
            // A repeated count of zero is audited as a plain 401. A nonzero count is audited only
            // when countMessage is true, as a 429 entry carrying that count. All other failures
            // return 401 without an audit entry.
            bool countMessage = _throttle.RegisterFailure(source, now, out int repeated);
            if (repeated == 0)
                await _audit.RecordAsync("-", "-", "AgentAuthenticationFailed", $"{context.Request.Method} {context.Request.Path}", StatusCodes.Status401Unauthorized, countMessage ? $"Refused for {source}; the source is now rate limited." : $"Refused for {source}.", context.RequestAborted);
            else if (countMessage)
                await _audit.RecordAsync("-", "-", "AgentAuthenticationFailed", $"{context.Request.Method} {context.Request.Path}", StatusCodes.Status429TooManyRequests, $"Refused for {source}; {repeated} further attempts were suppressed and the source is rate limited.", context.RequestAborted);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = "Bearer realm=DrareTor-Runtime-Agent";
            // A corrupt credential store gets its own message so the caller learns that no
            // credential can succeed until the store is reset.
            await context.Response.WriteAsJsonAsync(new { error = _credentials.State == AgentCredentialStoreState.Corrupt ? "The agent credential store could not be read. Run the agent with --reset-credentials." : "A valid Runtime Agent credential is required." });
            return;
        }

        // credential is non-null here because TryAuthenticate returned true.
        context.Items["DrareTor.Agent.Principal"] = new AgentPrincipal(credential.Id, credential.Name, credential.ResolveCapabilities());
        await _next(context);
    }

    private bool IsPublic(HttpContext context)
    {
        if (_publicSurfaceOnly) return true;
        Endpoint? endpoint = context.GetEndpoint();
        if (endpoint?.Metadata.GetMetadata<IAllowAnonymous>() != null) return true;
        PathString path = context.Request.Path;
        // The live path is matched case-insensitively and exactly, so "/api/management/live/x"
        // still requires a credential.
        return path.Equals("/api/management/live", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryReadBearer(string? authorization, out string secret)
    {
        secret = string.Empty;
        // The scheme match ignores case, so "bearer abc " yields "abc", while "Bearer   " trims to
        // empty and fails.
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        secret = authorization["Bearer ".Length..].Trim();
        return secret.Length > 0;
    }
}
