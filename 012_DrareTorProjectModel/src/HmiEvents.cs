namespace DrareTor.ProjectModel;


/// <summary>Scrolling direction of a marquee.</summary>
public enum MarqueeDirection
{
    /// <summary>Left.</summary><summary>Left</summary>
    Left,

    /// <summary>Right.</summary><summary>Right</summary>
    Right,
}

/// <summary>Governed input interfaces allowed to edit tag-backed values.</summary>
public enum InputKind
{
    /// <summary>NumericInput.</summary><summary>NumericInput</summary>
    NumericInput,
    /// <summary>TextInput.</summary><summary>TextInput</summary>
    TextInput,
    /// <summary>PasswordInput.</summary><summary>PasswordInput</summary>
    PasswordInput,
}
