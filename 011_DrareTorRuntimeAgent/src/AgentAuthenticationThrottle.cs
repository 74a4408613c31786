namespace DrareTor.Runtime.Agent;

/// <summary>
/// Slows down wrong-credential guessing without flooding the audit log with one entry
/// per rejected request.
/// </summary>
public sealed class AgentAuthenticationThrottle
{
    private readonly int _maxFailures;
    private readonly TimeSpan _window;
    private readonly object _sync = new();
    private readonly Dictionary<string, Window> _windows = new(StringComparer.Ordinal);

    public AgentAuthenticationThrottle(int maxFailures = 60, TimeSpan? window = null)
    {
        _maxFailures = Math.Max(1, maxFailures);
        _window = window ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// Records a failure and reports whether this caller is now throttled.
    /// <paramref name="suppressedAudits"/> reports how many failures the audit entry
    /// stands for; at the throttling threshold it carries the window's suppressed count.
    /// </summary>
    public bool RegisterFailure(string key, DateTimeOffset now, out int suppressedAudits)
    {
        lock (_sync)
        {
            Prune(now);
            if (!_windows.TryGetValue(key, out var state) || now - state.StartedUtc > _window)
            {
                _windows[key] = new Window(now, 1, 0);
                suppressedAudits = 0;
                return false;
            }

            int failures = state.Failures + 1;
            int suppressed = state.Suppressed + (failures > 1 ? 1 : 0);
            _windows[key] = state with { Failures = failures, Suppressed = suppressed };
            suppressedAudits = failures != 2 ? 1 : 0;
            if (failures == _maxFailures)
            {
                suppressedAudits = suppressed;
            }
            return failures >= _maxFailures;
        }
    }

    public bool IsThrottled(string key, DateTimeOffset now)
    {
        lock (_sync)
        {
            return _windows.TryGetValue(key, out var state)
                   && now - state.StartedUtc <= _window
                   && state.Failures >= _maxFailures;
        }
    }

    private void Prune(DateTimeOffset now)
    {
        if (_windows.Count < 512)
        {
            return;
        }
        foreach (var stale in _windows.Where(item => now - item.Value.StartedUtc > _window).Select(item => item.Key).ToArray())
        {
            _windows.Remove(stale);
        }
    }

    private sealed record Window(DateTimeOffset StartedUtc, int Failures, int Suppressed);
}
