namespace DrareTor.Runtime;

/// <summary>
/// Bounds password verification: at most a few PBKDF2 derivations run at once, and one
/// client may try only so many times per minute.
/// </summary>
public sealed class LoginThrottle
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    private readonly SemaphoreSlim _concurrent;
    private readonly int _maxPerClientPerWindow;
    private readonly object _sync = new();
    private readonly Dictionary<string, (DateTimeOffset StartedUtc, int Attempts)> _clients = new(StringComparer.Ordinal);

    public LoginThrottle(int maxConcurrent = 4, int maxPerClientPerWindow = 10)
    {
        _concurrent = new SemaphoreSlim(Math.Max(1, maxConcurrent));
        _maxPerClientPerWindow = Math.Max(1, maxPerClientPerWindow);
    }

    /// <summary>
    /// Counts one attempt for <paramref name="client"/> and waits for a verification slot.
    /// False when the client is over its limit; a true result must be paired with <see cref="Exit"/>.
    /// </summary>
    public async ValueTask<bool> TryEnterAsync(string client, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            if (_clients.Count >= 512)
            {
                foreach (string stale in _clients.Where(item => now - item.Value.StartedUtc > Window).Select(item => item.Key).ToArray())
                {
                    _clients.Remove(stale);
                }
            }

            if (!_clients.TryGetValue(client, out var state) || now - state.StartedUtc > Window)
            {
                state = (now, 0);
            }

            if (state.Attempts >= _maxPerClientPerWindow)
            {
                return false;
            }

            _clients[client] = (state.StartedUtc, state.Attempts + 1);
        }

        await _concurrent.WaitAsync(cancellationToken);
        return true;
    }

    /// <summary>Releases the slot taken by a successful <see cref="TryEnterAsync"/>.</summary>
    public void Exit() => _concurrent.Release();
}
