using System.Collections.Concurrent;

namespace DrareTor.Studio.Experimental;

/// <summary>
/// Joins the floating object windows of one floating-workspace proof session to the designer canvas
/// that attached it (<c>RendererHost.AttachFloatingProofAsync</c>). While the bridge lives, a window of
/// the session can select its object on the canvas; disposing the bridge detaches the canvas.
/// </summary>
public sealed class FloatingCanvasBridge : IDisposable
{
    private static readonly ConcurrentDictionary<string, FloatingCanvasBridge> Sessions = new(StringComparer.Ordinal);
    private readonly Action<string> _selectObject;
    private readonly Action? _detach;

    /// <param name="session">The proof session the object windows name.</param>
    /// <param name="selectObject">Selects a node of the canvas by its id.</param>
    /// <param name="detach">Undoes what the canvas set up for the session.</param>
    public FloatingCanvasBridge(string session, Action<string> selectObject, Action? detach = null)
    {
        Session = session;
        _selectObject = selectObject;
        _detach = detach;
        if (!Sessions.TryAdd(session, this))
            throw new InvalidOperationException($"Floating proof session {session} is already attached to a canvas.");
    }

    public string Session { get; }
    public bool IsDisposed { get; private set; }

    /// <summary>The live bridge of a session, or null once its canvas has gone.</summary>
    internal static FloatingCanvasBridge? Find(string session) =>
        Sessions.TryGetValue(session, out var bridge) ? bridge : null;

    /// <summary>Selects the object on the attached canvas.</summary>
    public void SelectObject(string objectId)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        _selectObject(objectId);
    }

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        Sessions.TryRemove(new KeyValuePair<string, FloatingCanvasBridge>(Session, this));
        _detach?.Invoke();
    }
}
