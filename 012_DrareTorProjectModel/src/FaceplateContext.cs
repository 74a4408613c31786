namespace DrareTor.ProjectModel;

/// <summary>Kind of a faceplate context member.</summary>
public enum FaceplateContextMemberKind
{
    /// <summary>A parameter value explicitly supplied to the faceplate.</summary>
    Parameter,

    /// <summary>Read-only model state supplied to the faceplate.</summary>
    Data,

    /// <summary>An action exposed without revealing project-global scope.</summary>
    Command,
}

/// <summary>How a faceplate is presented when it is opened.</summary>
public enum FaceplateOpenMode
{
    /// <summary>The faceplate is embedded in its host.</summary>
    Embedded,

    /// <summary>The faceplate is shown as a popup.</summary>
    Popup,

    /// <summary>The faceplate is shown as a dialog.</summary>
    Dialog,
}
