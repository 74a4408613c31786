namespace DrareTor.Studio.Services;

/// <summary>
/// The Studio's secret store: a <see cref="RuntimeSecretStore"/> created on first use, so opening the Studio
/// touches neither the credentials folder nor Windows data protection until a target's secret is needed.
/// </summary>
public sealed class DeferredRuntimeSecretStore : IRuntimeSecretStore
{
    private readonly Lazy<IRuntimeSecretStore> _store;

    public DeferredRuntimeSecretStore(Func<IRuntimeSecretStore>? factory = null)
    {
        _store = new Lazy<IRuntimeSecretStore>(factory ?? (() => new RuntimeSecretStore()), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public string CreateReference() => _store.Value.CreateReference();

    public Task SaveAsync(string reference, RuntimeCredentialSecret secret, CancellationToken cancellationToken = default) =>
        _store.Value.SaveAsync(reference, secret, cancellationToken);

    public Task<RuntimeCredentialSecret?> ReadAsync(string reference, CancellationToken cancellationToken = default) =>
        _store.Value.ReadAsync(reference, cancellationToken);

    public Task DeleteAsync(string reference, CancellationToken cancellationToken = default) =>
        _store.Value.DeleteAsync(reference, cancellationToken);
}
