/*
 * Holds the shared enums and one interface that the workspace view models use. They cover
 * bottom-panel targets, modal edit kinds, external AI connection states, activity status, add-node
 * stages, review sections, deployment phases, binding checks, and dynamic-binding validation codes
 * and source kinds. IControlCenterActions runs runtime-target commands, and each command returns a
 * string asynchronously. ModalEditKind, BindingIssueCode, BindingDecision and
 * StudioOnlineConnectionScope are internal, so they are visible only inside this assembly.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio.ViewModels;

public enum BottomPanelTarget { Problems, Output, Deploy }

internal enum ModalEditKind
{
    Screen,
    Library,
    Navigation
}

/// <summary>
/// IntegrationOff is the zero value, so an unassigned ExternalAiState reads as IntegrationOff.
/// </summary>
public enum ExternalAiState
{
    IntegrationOff,
    SetupRequired,
    ConnectorOutdated,
    ActiveConnectorOutdated,
    ReadyToConnect,
    ClientStarting,
    ClientConnected,
    StudioExpected,
    ProjectNotOpen,
    Reconnecting,
    ProjectContextChanged,
    InstanceChoiceRequired,
    AccessRevoked,
    SetupError,
    LaunchError
}

public enum AiActivityStatus
{
    /// <summary>Studio has no authenticated Agent service.</summary>
    Disconnected,
    /// <summary>Studio service is authenticated and ready at a stable point.</summary>
    Ready,
    /// <summary>An Agent operation is active or queued.</summary>
    Working,
    /// <summary>A validated change set is waiting for explicit human apply/reject/revert.</summary>
    ReviewAvailable,
    /// <summary>A recoverable operational error requires user attention.</summary>
    Error,
}

/// <summary>
/// Stages are numbered 0 to 4 in their declared order. Ordinal comparisons therefore follow the
/// order Node, Connection, Verification, Installation, Done.
/// </summary>
public enum AddNodeStage { Node, Connection, Verification, Installation, Done }

public enum NodePhaseState { Pending, Current, Done, Failed }

public enum ReviewSection { Overview, Screen, Tags, Devices, Connections, Components, Commands, Diagnostics }

/// <summary>
/// Each action takes a RuntimeTargetDefinition and a cancellation token. Only
/// TryCreateConsoleUrlAsync has a nullable result type, so it is the only one that may yield no
/// string.
/// </summary>
public interface IControlCenterActions
{
    Task<string> StageAndActivateAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken);
    Task<string> StartAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken);
    Task<string> StopAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken);
    Task<string> RestartAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken);
    Task<string> RollbackAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken);
    Task<string?> TryCreateConsoleUrlAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken);
}

/// <summary>
/// Idle is zero, so a default phase value means Idle.
/// </summary>
public enum RuntimeDeploymentOperationPhase { Idle, Cancellable, Activating, Starting, Stopping, Restarting, RollingBack, EngineSwitching }
/// <summary>
/// Compatible is zero, so a default BindingIssueCode reads as Compatible.
/// </summary>
internal enum BindingIssueCode { Compatible, MissingSource, MissingTag, TypeMismatch, RequiresWritable, Required, Unsupported, Obsolete, Unavailable }
internal enum BindingDecision { Keep, Assign, Clear }
internal enum StudioOnlineConnectionScope { None, LocalPreview, RuntimeTarget }

/// <summary>
/// Codes are grouped by prefix: the general required checks, then the Range, BitMask and Gradient
/// rule checks, then the output and color checks.
/// </summary>
public enum DynamicBindingValidationCode
{
    TargetRequired,
    SourceRequired,
    NumericDirectColorRequiresMapping,
    DirectColorRequiresStringOrMapping,
    RangeRequiresNumericTag,
    RangeRuleRequired,
    RangeMinimumInvalid,
    RangeMaximumInvalid,
    RangeBoundsInvalid,
    ValueRuleRequired,
    BitMaskRequiresNumericTag,
    BitMaskRuleRequired,
    BitMaskInvalid,
    BitMaskAllSetRequiresMask,
    BitMaskPriorityInvalid,
    SourceValueRequired,
    OutputValueRequired,
    TrueValueRequired,
    FalseValueRequired,
    GradientRequiresNumericTag,
    GradientRequiresColorTarget,
    GradientMinimumInvalid,
    GradientMaximumInvalid,
    GradientBoundsInvalid,
    GradientColorRequiresHex,
    BooleanOutputInvalid,
    NumericOutputInvalid,
    ColorInvalid
}

/// <summary>
/// Names where a binding's value comes from: a device tag, a local or system variable, or a
/// component parameter or component-local variable.
/// </summary>
public enum DynamicBindingSourceKind
{
    DeviceTag,
    LocalVariable,
    SystemVariable,
    ComponentParameter,
    ComponentLocalVariable
}
