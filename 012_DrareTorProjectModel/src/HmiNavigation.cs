namespace DrareTor.ProjectModel;


/// <summary>Kind of entry represented by a named navigation element.</summary>
public enum NavigationItemKind
{
    /// <summary>Section.</summary>
    Section,

    /// <summary>Screen.</summary>
    Screen,

    /// <summary>Popup.</summary>
    Popup,

    /// <summary>Action.</summary>
    Action,

    /// <summary>Separator.</summary>
    Separator,

    /// <summary>ExternalLink.</summary>
    ExternalLink,
}

/// <summary>Rendered arrangement of presentation-neutral navigation items.</summary>
public enum NavigationPresentation
{
    /// <summary>Sidebar.</summary>
    Sidebar,

    /// <summary>Toolbar.</summary>
    Toolbar,

    /// <summary>Tiles.</summary>
    Tiles,

    /// <summary>Compact.</summary>
    Compact,
}

/// <summary>Direction used by sidebar or toolbar navigation.</summary>
public enum NavigationOrientation
{
    /// <summary>Horizontal.</summary>
    Horizontal,

    /// <summary>Vertical.</summary>
    Vertical,
}

/// <summary>How nested navigation children are rendered in compact command menus.</summary>
public enum NavigationSubmenuMode
{
    /// <summary>Flyout.</summary>
    Flyout,

    /// <summary>Inline.</summary>
    Inline,

    /// <summary>Accordion.</summary>
    Accordion,
}

/// <summary>Screen arrangement of a popup surface independently from close behavior.</summary>
public enum PopupPosition
{
    /// <summary>Center.</summary>
    Center,

    /// <summary>Manual.</summary>
    Manual,

    /// <summary>Cursor.</summary>
    Cursor,

    /// <summary>Remembered.</summary>
    Remembered,
}
