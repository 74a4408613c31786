namespace DrareTor.Studio.Services;

/// <summary>Protected storage of the SSH and management credentials of runtime targets, by reference.</summary>
public interface IRuntimeSecretStore
{
    string CreateReference();

    Task SaveAsync(string reference, RuntimeCredentialSecret secret, CancellationToken cancellationToken = default);

    Task<RuntimeCredentialSecret?> ReadAsync(string reference, CancellationToken cancellationToken = default);

    Task DeleteAsync(string reference, CancellationToken cancellationToken = default);
}
