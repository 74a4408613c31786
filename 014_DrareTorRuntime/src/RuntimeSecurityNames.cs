/*
 * Defines constant strings naming an authentication scheme, session and CSRF cookies, a CSRF
 * header and a console query parameter.
 */
namespace DrareTor.Runtime;

public static class RuntimeSecurityNames
{
    public const string Scheme = "DrareTor.Runtime";
    public const string SessionCookie = "draretor.session";
    public const string CsrfCookie = "draretor.csrf";
    public const string CsrfHeader = "X-DrareTor-CSRF";
    public const string ConsoleQueryParameter = "console";

    /// <summary>
    /// Internal, so these two keys are visible only within this assembly.
    /// </summary>
    internal const string PrincipalItem = "DrareTor.Security.Principal";
    internal const string SessionItem = "DrareTor.Security.Session";
}
