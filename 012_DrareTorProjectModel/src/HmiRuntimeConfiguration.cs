namespace DrareTor.ProjectModel;


/// <summary>Deployment mode used by the Runtime on the configured HMI device.</summary>
public enum RuntimeTargetMode
{
    /// <summary>The Editor manages a Runtime over SSH.</summary>
    ManagedSsh,

    /// <summary>Project import targets a Runtime that already exists on the device.</summary>
    ExistingRuntime,
}

/// <summary>SSH credential source used when installing the managed Runtime.</summary>
public enum RuntimeSshAuthenticationMode
{
    /// <summary>Password authentication with an in-memory session password.</summary>
    Password,

    /// <summary>Private-key authentication with optional in-memory passphrase.</summary>
    PrivateKey,
}

/// <summary>Target operating system for the deployed Runtime.</summary>
public enum RuntimeTargetOperatingSystem
{
    /// <summary>Reserved for future target detection.</summary>
    Auto,

    /// <summary>Windows target.</summary>
    Windows,

    /// <summary>Linux target.</summary>
    Linux,
}

/// <summary>Target processor architecture for the deployed Runtime.</summary>
public enum RuntimeTargetArchitecture
{
    /// <summary>Reserved for future target detection.</summary>
    Auto,

    /// <summary>x86-64 device.</summary>
    X64,

    /// <summary>AArch64 device.</summary>
    Arm64,
}
