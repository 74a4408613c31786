/*
 * Describes one runtime target: its identity and enabled flag, the mode used to reach it, host and
 * ports, agent installation settings, SSH access details and stored fingerprints, plus flags for
 * which runtime data to preserve and for automatic rollback.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// Remote runtime location.
/// </summary>
public sealed class RuntimeTargetDefinition
{
    /// <summary>
    /// Rejects a null, empty or whitespace id or name with an exception; the public setters below
    /// accept any value, so the check covers construction only.
    /// </summary>
    public RuntimeTargetDefinition(string id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Id = id;
        Name = name;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public RuntimeTargetMode Mode { get; set; } = RuntimeTargetMode.ExistingRuntime;

    // Existing runtime.
    public string Host { get; set; } = "127.0.0.1";
    public int HmiPort { get; set; } = 5080;
    public int ManagementPort { get; set; } = 5091;
    public bool UseTls { get; set; } = true;

    // Agent installation and platform policy.
    public RuntimeTargetOperatingSystem OperatingSystem { get; set; }
    /// <summary>
    /// Like OperatingSystem, this has no initializer and starts at its enum's zero value.
    /// </summary>
    public RuntimeTargetArchitecture Architecture { get; set; }
    public string InstallDirectory { get; set; } = string.Empty;
    public string ServiceName { get; set; } = "DrareTorRuntimeAgent";
    public bool AutoStart { get; set; } = true;

    // SSH topology and credential locator.
    public int SshPort { get; set; } = 22;
    public string SshUser { get; set; } = string.Empty;
    public RuntimeSshAuthenticationMode SshAuthenticationMode { get; set; }
    public string CredentialReference { get; set; } = string.Empty;
    public string SshHostKeyFingerprint { get; set; } = string.Empty;
    public string ManagementCertificateFingerprint { get; set; } = string.Empty;

    // Data and rollback policy.
    public bool PreserveLocalVariables { get; set; } = true;
    public bool PreserveAlarms { get; set; } = true;
    public bool PreserveUsers { get; set; } = true;
    public bool PreserveHistory { get; set; } = true;
    public bool AutomaticRollback { get; set; } = true;
}
