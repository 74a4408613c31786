namespace DrareTor.ProjectModel;


/// <summary>The purpose and invocation pattern of a screen within the project.</summary>
public enum ScreenKind
{
    /// <summary>A standard operator screen.</summary>
    Standard,

    /// <summary>A screen presented as a popup.</summary>
    Popup,

    /// <summary>A modal dialog screen.</summary>
    Dialog,

    /// <summary>A screen used as a template.</summary>
    Template,

    /// <summary>A screen shared across other screens.</summary>
    Common,
}

/// <summary>The axis along which a screen guide runs.</summary>
public enum ScreenGuideAxis
{
    /// <summary>The horizontal axis.</summary>
    X,

    /// <summary>The vertical axis.</summary>
    Y,
}
