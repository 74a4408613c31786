namespace DrareTor.ProjectModel;


/// <summary>Horizontal placement of a node's alignable content.</summary>
public enum NodeHorizontalAlignment
{
    /// <summary>Left.</summary><summary>Left</summary>
    Left,
    /// <summary>Center.</summary><summary>Center</summary>
    Center,
    /// <summary>Right.</summary><summary>Right</summary>
    Right,
}

/// <summary>Vertical placement of a node's alignable content.</summary>
public enum NodeVerticalAlignment
{
    /// <summary>Top.</summary><summary>Top</summary>
    Top,
    /// <summary>Center.</summary><summary>Center</summary>
    Center,
    /// <summary>Bottom.</summary><summary>Bottom</summary>
    Bottom,
}

/// <summary>Pointer cursor shown over a node.</summary>
public enum NodeCursor
{
    /// <summary>Default.</summary><summary>Default</summary>
    Default,
    /// <summary>Pointer.</summary><summary>Pointer</summary>
    Pointer,
    /// <summary>Crosshair.</summary><summary>Crosshair</summary>
    Crosshair,
    /// <summary>Move.</summary><summary>Move</summary>
    Move,
    /// <summary>Text.</summary><summary>Text</summary>
    Text,
    /// <summary>NotAllowed.</summary><summary>NotAllowed</summary>
    NotAllowed,
}

/// <summary>Independent visual channel animated when a node blinks.</summary>
public enum NodeBlinkScope
{
    /// <summary>WholeElement.</summary><summary>WholeElement</summary>
    WholeElement,
    /// <summary>Background.</summary><summary>Background</summary>
    Background,
    /// <summary>Border.</summary><summary>Border</summary>
    Border,
    /// <summary>Text.</summary><summary>Text</summary>
    Text,
}

/// <summary>Stroke pattern shared by editable node borders and lines.</summary>
public enum NodeLineStyle
{
    /// <summary>Solid.</summary><summary>Solid</summary>
    Solid,
    /// <summary>Dashed.</summary><summary>Dashed</summary>
    Dashed,
    /// <summary>Dotted.</summary><summary>Dotted</summary>
    Dotted,
    /// <summary>None.</summary><summary>None</summary>
    None,
}

/// <summary>How a bound source value is mapped onto a node property.</summary>
public enum PropertyBindingMode
{
    /// <summary>Direct.</summary>
    Direct,
    /// <summary>BooleanMap.</summary>
    BooleanMap,
    /// <summary>RangeMap.</summary>
    RangeMap,
    /// <summary>ValueMap.</summary>
    ValueMap,
    /// <summary>BitMaskMap.</summary>
    BitMaskMap,
    /// <summary>Gradient.</summary>
    Gradient,
    /// <summary>Configured.</summary>
    Configured,
}
