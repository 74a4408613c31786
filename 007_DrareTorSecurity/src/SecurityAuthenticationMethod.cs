namespace DrareTor.Security;

/// <summary>
/// How the identity behind a request was established.
/// </summary>
public enum SecurityAuthenticationMethod
{
    /// <summary>The supervisor's control token, or the in-process console.</summary>
    LocalConsole,

    /// <summary>A session redeemed from a one-time console link.</summary>
    ConsoleLink,

    /// <summary>A session just opened by a password sign-in.</summary>
    Session,

    /// <summary>A session token presented as a bearer token.</summary>
    Token,

    /// <summary>A session token presented as the browser's session cookie.</summary>
    Cookie
}
