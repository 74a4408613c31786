/*
 * Enforces per-endpoint capabilities on the principal that authentication attached, and turns
 * authorization and deploy exceptions from later handlers into audited JSON responses. The filter
 * writes a 403 with the missing capability names when the principal is absent or lacks the
 * capability. The guard middleware maps AgentAuthorizationException to 403 and
 * InvalidOperationException to 400, recorded as AgentDeployRejected. Both paths audit before
 * responding.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace DrareTor.Runtime.Agent;

public sealed class AgentCapabilityFilter(AgentCapability required) : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        HttpContext http = context.HttpContext;
        AgentPrincipal? principal = http.GetAgentPrincipal();
        // A null principal, as on a public endpoint, is always denied.
        if (principal is not null && principal.Has(required))
        {
            return await next(context);
        }

        AgentAuditLog audit = http.RequestServices.GetRequiredService<AgentAuditLog>();
        // The same reason text goes to the audit log and to the response's capability field.
        string reason = principal is null ? "No verified credential." : $"'{principal.Name}' does not hold {AgentCapabilityNames.Format(required)}.";
        await audit.RecordAsync(principal?.CredentialId ?? "-", principal?.Name ?? "-", "AgentAuthorizationDenied", $"{http.Request.Method} {http.Request.Path}", StatusCodes.Status403Forbidden, reason, http.RequestAborted);
        return Results.Json(new { error = "Forbidden", capability = reason, allRequired = AgentCapabilityNames.ToNames(required) }, statusCode: StatusCodes.Status403Forbidden);
    }
}

public static class AgentSecurityExtensions
{
    /// <summary>
    /// One filter instance is created per endpoint and shared by all its requests, holding only the
    /// required capability.
    /// </summary>
    public static RouteHandlerBuilder RequireCapability(this RouteHandlerBuilder builder, AgentCapability capability)
        => builder.AddEndpointFilter(new AgentCapabilityFilter(capability));

    public static IApplicationBuilder UseAgentAuthorizationGuard(this IApplicationBuilder app)
        => app.Use(async (context, next) =>
        {
            AgentAuditLog audit = context.RequestServices.GetRequiredService<AgentAuditLog>();
            try
            {
                await next();
            }
            catch (AgentAuthorizationException exception)
            {
                // The principal carried by the exception is preferred over the one stored on the
                // context.
                AgentPrincipal? principal = exception.Principal ?? context.GetAgentPrincipal();
                await audit.RecordAsync(principal?.CredentialId ?? "-", principal?.Name ?? "-", "AgentAuthorizationDenied", $"{context.Request.Method} {context.Request.Path}", StatusCodes.Status403Forbidden, exception.Message, context.RequestAborted);
                // Once headers are sent the status cannot change, so the exception is rethrown
                // after being audited.
                if (context.Response.HasStarted) throw;
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { error = "Forbidden", capability = exception.Message, allRequired = AgentCapabilityNames.ToNames(exception.Required) });
            }
            catch (InvalidOperationException exception)
            {
                AgentPrincipal? principal = context.GetAgentPrincipal();
                await audit.RecordAsync(principal?.CredentialId ?? "-", principal?.Name ?? "-", "AgentDeployRejected", $"{context.Request.Method} {context.Request.Path}", StatusCodes.Status400BadRequest, exception.Message, context.RequestAborted);
                if (context.Response.HasStarted) throw;
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { error = exception.Message });
            }
        });
}
