namespace DrareTor.ProjectModel;


/// <summary>Severity of a compatibility finding.</summary>
public enum DiagnosticSeverity
{
    /// <summary>Information.</summary><summary>Information</summary>
    Information,
    /// <summary>Warning.</summary><summary>Warning</summary>
    Warning,
    /// <summary>Error.</summary><summary>Error</summary>
    Error,
}

/// <summary>Bounded source status for a tag reference shown in project UI.</summary>
public enum TagSourceStatus
{
    /// <summary>Unknown.</summary><summary>Unknown</summary>
    Unknown,
    /// <summary>Current.</summary><summary>Current</summary>
    Current,
    /// <summary>Renamed.</summary><summary>Renamed</summary>
    Renamed,
    /// <summary>Moved.</summary><summary>Moved</summary>
    Moved,
    /// <summary>TypeChanged.</summary><summary>TypeChanged</summary>
    TypeChanged,
    /// <summary>AccessChanged.</summary><summary>AccessChanged</summary>
    AccessChanged,
    /// <summary>New.</summary><summary>New</summary>
    New,
    /// <summary>Missing.</summary><summary>Missing</summary>
    Missing,
    /// <summary>CheckFailed.</summary><summary>CheckFailed</summary>
    CheckFailed,
}
