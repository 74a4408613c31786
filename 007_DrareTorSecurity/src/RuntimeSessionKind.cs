namespace DrareTor.Security;

/// <summary>
/// Whose a session is: a named account, or the shared local console identity.
/// </summary>
public enum RuntimeSessionKind
{
    User,
    LocalConsole
}
