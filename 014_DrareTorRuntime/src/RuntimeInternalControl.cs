using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace DrareTor.Runtime;

/// <summary>
/// The control token a supervisor (the Runtime Agent) hands its runtime child in the
/// environment. It authorizes the graceful stop and the local console credential.
/// </summary>
public static class RuntimeInternalControl
{
    /// <summary>The environment variable that carries the token.</summary>
    public const string TokenVariable = "DRARETOR_RUNTIME_CONTROL_TOKEN";

    /// <summary>The token this process was started with, or null when it runs unsupervised.</summary>
    public static string? ReadToken()
    {
        string? token = Environment.GetEnvironmentVariable(TokenVariable);
        return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
    }

    /// <summary>Whether the request carries <c>Authorization: Bearer</c> with the expected token.</summary>
    public static bool IsAuthorized(HttpContext context, string expected)
    {
        string? header = context.Request.Headers.Authorization.FirstOrDefault();
        if (header is null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        byte[] supplied = Encoding.UTF8.GetBytes(header["Bearer ".Length..].Trim());
        byte[] wanted = Encoding.UTF8.GetBytes(expected);
        return supplied.Length == wanted.Length && CryptographicOperations.FixedTimeEquals(supplied, wanted);
    }
}
