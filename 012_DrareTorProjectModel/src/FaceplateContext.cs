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

/// <summary>A name a faceplate may refer to as <c>context.&lt;member&gt;</c>.</summary>
public sealed record FaceplateContextMember(
    string Name,
    string DisplayName,
    FaceplateContextMemberKind Kind,
    string ValueType);

/// <summary>One <c>context.&lt;member&gt;</c> expression in a faceplate; <see cref="Action"/> is set when an action raises it.</summary>
public sealed record FaceplateContextReference(
    string NodeId,
    string Property,
    string Expression,
    string Member,
    HmiActionType? Action);

/// <summary>A faceplate reference that does not resolve against a component presenting the faceplate.</summary>
public sealed record FaceplateContextProblem(
    FaceplateContextSemantics.FaceplateContextIssue Issue,
    FaceplateContextReference Reference,
    ComponentDefinition? Component);
