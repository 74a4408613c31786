using System.Windows;

namespace DrareTor.Studio.Controls;

/// <summary>Asks the shell to open the properties window of a node the designer surface shows.</summary>
public sealed class ObjectPropertiesRequestEventArgs : RoutedEventArgs
{
    public ObjectPropertiesRequestEventArgs(RoutedEvent routedEvent, object source, string nodeId, Rect? screenBounds)
        : base(routedEvent, source)
    {
        NodeId = nodeId;
        ScreenBounds = screenBounds;
    }

    public string NodeId { get; }

    /// <summary>The node's bounds on the screen, in physical pixels, so the window can open beside it.</summary>
    public Rect? ScreenBounds { get; }
}
