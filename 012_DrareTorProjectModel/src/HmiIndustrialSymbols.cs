namespace DrareTor.ProjectModel;


/// <summary>Universal semantic state consumed by industrial symbols.</summary>
public enum IndustrialState
{
    /// <summary>Unknown.</summary><summary>Unknown</summary>
    Unknown,
    /// <summary>Normal.</summary><summary>Normal</summary>
    Normal,
    /// <summary>Active.</summary><summary>Active</summary>
    Active,
    /// <summary>Inactive.</summary><summary>Inactive</summary>
    Inactive,
    /// <summary>Open.</summary><summary>Open</summary>
    Open,
    /// <summary>Closed.</summary><summary>Closed</summary>
    Closed,
    /// <summary>Opening.</summary><summary>Opening</summary>
    Opening,
    /// <summary>Closing.</summary><summary>Closing</summary>
    Closing,
    /// <summary>Warning.</summary><summary>Warning</summary>
    Warning,
    /// <summary>Alarm.</summary><summary>Alarm</summary>
    Alarm,
    /// <summary>Fault.</summary><summary>Fault</summary>
    Fault,
    /// <summary>BadQuality.</summary><summary>BadQuality</summary>
    BadQuality,
    /// <summary>Disabled.</summary><summary>Disabled</summary>
    Disabled,
}

/// <summary>Rendering role independent of fill, stroke, and state coloring.</summary>
public enum IndustrialSymbolLayerRole
{
    /// <summary>Body.</summary><summary>Body</summary>
    Body,
    /// <summary>Accent.</summary><summary>Accent</summary>
    Accent,
    /// <summary>Detail.</summary><summary>Detail</summary>
    Detail,
}
