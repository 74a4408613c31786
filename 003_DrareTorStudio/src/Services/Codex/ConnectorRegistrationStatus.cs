namespace DrareTor.Studio.Services.Codex;

/// <summary>How Codex's configuration names the DrareTor connector.</summary>
public enum ConnectorRegistrationStatus
{
    /// <summary>Codex has no DrareTor connector entry.</summary>
    NotRegistered,

    /// <summary>The entry starts a connector on this Studio's tool contract.</summary>
    Registered,

    /// <summary>The entry starts a connector that is missing or on another tool contract.</summary>
    RegisteredOutdated,

    /// <summary>The configuration file could not be read.</summary>
    Unreadable,
}
