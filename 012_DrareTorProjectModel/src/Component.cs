namespace DrareTor.ProjectModel;

/// <summary>Development and runtime orientation for a Both-type component.</summary>
public enum ComponentOrientation
{
    /// <summary>Horizontal.</summary><summary>Horizontal</summary>
    Horizontal,
    /// <summary>Vertical.</summary><summary>Vertical</summary>
    Vertical,
}

/// <summary>Direction of a component parameter or deterministic port.</summary>
public enum ComponentParameterDirection
{
    /// <summary>Input.</summary><summary>Input</summary>
    Input,
    /// <summary>Output.</summary><summary>Output</summary>
    Output,
    /// <summary>InputOutput.</summary><summary>InputOutput</summary>
    InputOutput,
}

/// <summary>Supported bounded type for a component parameter.</summary>
public enum ComponentParameterType
{
    /// <summary>String.</summary><summary>String</summary>
    String,
    /// <summary>Number.</summary><summary>Number</summary>
    Number,
    /// <summary>Integer.</summary><summary>Integer</summary>
    Integer,
    /// <summary>Boolean.</summary><summary>Boolean</summary>
    Boolean,
    /// <summary>Color.</summary><summary>Color</summary>
    Color,
    /// <summary>Tag.</summary><summary>Tag</summary>
    Tag,
    /// <summary>Screen.</summary><summary>Screen</summary>
    Screen,
    /// <summary>Faceplate.</summary><summary>Faceplate</summary>
    Faceplate,
}

/// <summary>Side of a component at which a port is anchored.</summary>
public enum ComponentPortAnchor
{
    /// <summary>Bidirectional.</summary>
    Bidirectional,
    /// <summary>Left.</summary>
    Left,
    /// <summary>Right.</summary>
    Right,
    /// <summary>Top.</summary>
    Top,
    /// <summary>Bottom.</summary>
    Bottom,
}

/// <summary>Direction of flow through a component port.</summary>
public enum ComponentPortDirection
{
    /// <summary>Input.</summary>
    Input,
    /// <summary>Output.</summary>
    Output,
    /// <summary>Bidirectional.</summary>
    Bidirectional,
}

/// <summary>Kind of connection a component port accepts.</summary>
public enum ComponentPortKind
{
    /// <summary>Process.</summary>
    Process,
    /// <summary>Electrical.</summary>
    Electrical,
    /// <summary>Signal.</summary>
    Signal,
}

/// <summary>Runtime resize behavior requested by a Faceplate or Screen container.</summary>
public enum ComponentResizeMode
{
    /// <summary>Uniform.</summary><summary>Uniform</summary>
    Uniform,
    /// <summary>Stretch.</summary><summary>Stretch</summary>
    Stretch,
}
