namespace DrareTor.Security;

/// <summary>
/// The rights a runtime identity may hold. Roles confer a union of these
/// (<see cref="SecurityRoles"/>); <see cref="RuntimePermissionNames"/> gives
/// each flag its canonical <c>Runtime.*</c> name.
/// </summary>
[Flags]
public enum RuntimePermission
{
    /// <summary>No right; requiring it never blocks anything.</summary>
    None = 0,

    /// <summary>See the HMI: manifest, screens, tags, values, alarms and their streams.</summary>
    View = 1 << 0,

    /// <summary>Read the tag history.</summary>
    ViewHistory = 1 << 1,

    /// <summary>Write tags and HMI variables, force values and run screen actions.</summary>
    Control = 1 << 2,

    /// <summary>Acknowledge alarms.</summary>
    AcknowledgeAlarm = 1 << 3,

    /// <summary>Read the audit trail and the runtime diagnostics.</summary>
    ManageTags = 1 << 4,

    /// <summary>Probe devices, browse servers and read the protocol diagnostics.</summary>
    ManageProtocols = 1 << 5,

    /// <summary>Administer the user accounts.</summary>
    ManageUsers = 1 << 6,

    /// <summary>The engineering rights: tags and protocols.</summary>
    Configure = ManageTags | ManageProtocols,

    /// <summary>Every right.</summary>
    All = View | ViewHistory | Control | AcknowledgeAlarm | ManageTags | ManageProtocols | ManageUsers
}
