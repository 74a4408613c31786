using System.Windows;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.Experimental;

/// <summary>
/// Owns the temporary native hit-area leases for one island drag. A lease is held for
/// every floating or auto-hidden panel whose bounds intersect the dragged object, and is
/// released as soon as the panel no longer qualifies or the drag context changes.
/// </summary>
internal sealed class DragIslandCoordinator : IDisposable
{
    private readonly Dictionary<object, IDisposable> _leases = new();
    private string? _context;

    internal int LeaseCount => _leases.Count;

    internal void Begin(string context)
    {
        Dispose();
        _context = context;
    }

    internal void Update(
        string context, Rect objectPixels,
        IEnumerable<(object Key, WorkspacePanelState State, Rect Bounds, Func<IDisposable> CreateLease)> panels)
    {
        if (_context != context || objectPixels.IsEmpty || !double.IsFinite(
            objectPixels.X + objectPixels.Y + objectPixels.Width + objectPixels.Height))
        {
            Dispose();
            return;
        }
        var eligible = panels
            .Where(p => p.State == WorkspacePanelState.Floating || p.State == WorkspacePanelState.AutohideFloating)
            .Where(p => p.Bounds.IntersectsWith(objectPixels))
            .ToArray();
        var keys = eligible.Select(p => p.Key).ToHashSet();
        try
        {
            foreach (var key in _leases.Keys.Where(key => !keys.Contains(key)).ToArray())
                Remove(key);
            foreach (var panel in eligible)
                if (!_leases.ContainsKey(panel.Key)) _leases.Add(panel.Key, panel.CreateLease());
        }
        catch
        {
            // Stale leases are released before new ones are created; a failure must never leak a held lease.
            Dispose();
            throw;
        }
    }

    internal void Remove(object key)
    {
        if (_leases.Remove(key, out var lease)) lease.Dispose();
    }

    public void Dispose()
    {
        _context = null;
        var pending = _leases.Values.ToArray();
        _leases.Clear();
        Exception? failure = null;
        foreach (var lease in pending)
        {
            try { lease.Dispose(); }
            catch (Exception exception) { failure ??= exception; }
        }
        // Every lease is released regardless; the first failure is rethrown afterwards.
        if (failure != null) throw failure;
    }
}
