namespace DrareTor.Studio.Infrastructure;

/// <summary>Remembers which expanders of the object inspector are open, by key.</summary>
public sealed class ExpansionStateStore
{
    private readonly Dictionary<string, bool> _states = new(StringComparer.Ordinal);

    public bool IsExpanded(string key, bool fallback = true) => _states.TryGetValue(key, out var expanded) ? expanded : fallback;

    public void Set(string key, bool expanded) => _states[key] = expanded;
}
