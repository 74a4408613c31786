/*
 * Carries optional runtime credentials, all nullable, with ToString overridden so printing or
 * logging the record shows only redacted placeholders.
 */
namespace DrareTor.Studio.Services;

public sealed record RuntimeCredentialSecret(
    string? ManagementToken = null,
    string? SshPassword = null,
    string? SshPrivateKeyPath = null,
    string? SshPrivateKeyPassphrase = null)
{
    public override string ToString()
        => "RuntimeCredentialSecret { ManagementToken = [redacted], SshPassword = [redacted], SshPrivateKeyPath = [redacted], SshPrivateKeyPassphrase = [redacted] }";
}
