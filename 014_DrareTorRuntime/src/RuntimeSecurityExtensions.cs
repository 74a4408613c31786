/*
 * Wires the runtime's security into ASP.NET Core. It registers the security store, session store,
 * policy, authorizer, audit sink, login throttle and one-time code store as singletons, and
 * bundles them with the control token into one RuntimeSecurityState. It makes a custom
 * authentication scheme the default and adds a fallback policy that requires an authenticated
 * user. Routes opt into finer checks through RequirePermission. The guard middleware checks the
 * cross-site request forgery token on cookie-authenticated mutations and turns a
 * SecurityDeniedException from later in the pipeline into an audited 403 JSON reply.
 */
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using DrareTor.Security;

namespace DrareTor.Runtime;

public static class RuntimeSecurityExtensions
{
    public static IServiceCollection AddRuntimeSecurity(
        this IServiceCollection services,
        RuntimeOptions options,
        string controlToken,
        ISecurityAuditSink audit)
    {
        // The store and session store are built here rather than by the container, so the
        // registered singletons and the session store share the same store, policy and audit
        // instances.
        var policy = options.ToSecurityPolicy();
        var store = new SecurityStore(options.SecurityDirectory, policy, audit);
        var sessions = new RuntimeSessionStore(store, policy, audit);
        services.AddSingleton(store);
        services.AddSingleton(sessions);
        services.AddSingleton(policy);
        services.AddSingleton<SecurityAuthorizer>();
        services.AddSingleton(audit);
        services.AddSingleton(new LoginThrottle(4, 10));
        services.AddSingleton(new OneTimeCodeStore(policy.ConsoleLinkLifetime));
        // The factory runs on first resolve and captures controlToken from this call, so the state
        // reuses the singletons registered above.
        services.AddSingleton(provider => new RuntimeSecurityState(
            provider.GetRequiredService<SecurityStore>(),
            provider.GetRequiredService<RuntimeSessionStore>(),
            provider.GetRequiredService<SecurityAuthorizer>(),
            provider.GetRequiredService<SecurityPolicy>(),
            provider.GetRequiredService<ISecurityAuditSink>(),
            controlToken,
            provider.GetRequiredService<LoginThrottle>(),
            provider.GetRequiredService<OneTimeCodeStore>()));
        // The name passed to AddAuthentication becomes the default scheme and must match the
        // AddScheme name, or requests would not reach RuntimeAuthenticationHandler.
        services.AddAuthentication("DrareTor.Runtime")
            .AddScheme<AuthenticationSchemeOptions, RuntimeAuthenticationHandler>(
                "DrareTor.Runtime",
                _ => { });
        services.AddAuthorization(authorization =>
        {
            // The fallback applies to every endpoint without its own authorization metadata, so
            // routes require an authenticated user unless they opt out.
            authorization.FallbackPolicy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build();
        });
        return services;
    }

    public static RouteHandlerBuilder RequirePermission(
        this RouteHandlerBuilder builder,
        RuntimePermission permission)
    {
        // Authorization runs before endpoint filters, so the permission filter only sees requests
        // that already passed authentication.
        return builder
            .RequireAuthorization()
            .AddEndpointFilter(new RuntimePermissionFilter(permission));
    }

    public static IApplicationBuilder UseRuntimeSecurityGuards(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            var security = context.RequestServices.GetRequiredService<RuntimeSecurityState>();
            try
            {
                var principal = context.GetSecurityPrincipal();
                // Only sessions authenticated by cookie are checked, and GET, HEAD and OPTIONS
                // requests skip the check. Without a principal or session on the context the check
                // is skipped, so the guard only works after authentication has populated them.
                if (principal is not null &&
                    context.GetRuntimeSession()?.Method == SecurityAuthenticationMethod.Cookie &&
                    !IsSafeMethod(context.Request.Method))
                {
                    if (!await IsCsrfValidAsync(context, security))
                    {
                        await security.Audit.RecordAsync(new SecurityAuditEvent(
                            DateTimeOffset.UtcNow,
                            principal.AuditName,
                            "SecurityAuthorizationDenied",
                            $"{context.Request.Method} {context.Request.Path}",
                            "The request did not carry a valid cross-site request forgery token."),
                            context.RequestAborted);
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        await context.Response.WriteAsJsonAsync(new
                        {
                            error = "Forbidden",
                            message = "A cookie-authenticated mutation must carry the cross-site request forgery header."
                        });
                        // Returning without calling next keeps the endpoint from running.
                        return;
                    }
                }
                await next();
            }
            catch (SecurityDeniedException exception)
            {
                await security.Audit.RecordAsync(new SecurityAuditEvent(
                    DateTimeOffset.UtcNow,
                    exception.Principal?.AuditName ?? "anonymous",
                    "SecurityAuthorizationDenied",
                    exception.Resource.Key,
                    exception.Message),
                    context.RequestAborted);
                // Once headers are sent the status code can no longer change, so the exception is
                // rethrown instead of writing a second reply.
                if (context.Response.HasStarted)
                {
                    throw;
                }
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new
                {
                    error = "Forbidden",
                    code = exception.Code,
                    message = exception.Message,
                    required = exception.Required.ToNames()
                });
            }
        });
    }

    private static bool IsSafeMethod(string method) =>
        HttpMethods.IsGet(method) ||
        HttpMethods.IsHead(method) ||
        HttpMethods.IsOptions(method);

    // The header must match the token bound to this session, and any Origin the client
    // sends must name this host.
    private static async Task<bool> IsCsrfValidAsync(HttpContext context, RuntimeSecurityState security)
    {
        var session = context.GetRuntimeSession();
        if (session is null)
        {
            return false;
        }
        var presented = context.Request.Headers["X-DrareTor-CSRF"].FirstOrDefault();
        // FixedTimeEquals returns false when the lengths differ, and it compares equal-length
        // input in constant time so response timing does not reveal how much of the token matched.
        if (presented is null ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(presented),
                Encoding.UTF8.GetBytes(session.CsrfToken)))
        {
            return false;
        }
        var origin = context.Request.Headers.Origin.FirstOrDefault();
        if (origin is not null && Uri.TryCreate(origin, UriKind.Absolute, out var originUri) &&
            !string.Equals(originUri.Authority, context.Request.Host.Value, StringComparison.OrdinalIgnoreCase))
        {
            await security.Audit.RecordAsync(new SecurityAuditEvent(
                DateTimeOffset.UtcNow,
                session.UserName,
                "SecurityAuthorizationDenied",
                context.Request.Path,
                $"Cross-site origin '{origin}' does not match host '{context.Request.Host}'."),
                context.RequestAborted);
            return false;
        }
        return true;
    }
}
