namespace DrareTor.Security;

/// <summary>
/// What the user store found on disk when it was initialised.
/// </summary>
public enum SecurityStoreState
{
    /// <summary>Not initialised yet.</summary>
    Missing,

    /// <summary>An existing users file was read.</summary>
    Loaded,

    /// <summary>No users file existed; one was created with the bootstrap administrator.</summary>
    Provisioned,

    /// <summary>The users file could not be read; it was left untouched and nobody can sign in.</summary>
    Corrupt
}
