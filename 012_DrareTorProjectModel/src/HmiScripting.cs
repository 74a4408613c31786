namespace DrareTor.ProjectModel;

/// <summary>Value type of an HMI variable.</summary>
public enum HmiVariableType
{
    /// <summary>Boolean.</summary><summary>Boolean</summary>
    Boolean,
    /// <summary>Integer.</summary><summary>Integer</summary>
    Integer,
    /// <summary>Double.</summary><summary>Double</summary>
    Double,
    /// <summary>String.</summary><summary>String</summary>
    String,
}

/// <summary>Lifetime scope of an HMI variable.</summary>
public enum HmiVariableScope
{
    /// <summary>Project.</summary><summary>Project</summary>
    Project,
    /// <summary>Screen.</summary><summary>Screen</summary>
    Screen,
}

/// <summary>Editor event hooks exposed by the first HMI scripting release.</summary>
public enum HmiEventType
{
    /// <summary>Click.</summary><summary>Click</summary>
    Click,
    /// <summary>DoubleClick.</summary><summary>DoubleClick</summary>
    DoubleClick,
    /// <summary>MouseDown.</summary><summary>MouseDown</summary>
    MouseDown,
    /// <summary>MouseUp.</summary><summary>MouseUp</summary>
    MouseUp,
    /// <summary>MouseEnter.</summary><summary>MouseEnter</summary>
    MouseEnter,
    /// <summary>MouseLeave.</summary><summary>MouseLeave</summary>
    MouseLeave,
    /// <summary>FocusGained.</summary><summary>FocusGained</summary>
    FocusGained,
    /// <summary>FocusLost.</summary><summary>FocusLost</summary>
    FocusLost,
    /// <summary>ValueChanged.</summary><summary>ValueChanged</summary>
    ValueChanged,
    /// <summary>BeforeWrite.</summary><summary>BeforeWrite</summary>
    BeforeWrite,
    /// <summary>WriteSucceeded.</summary><summary>WriteSucceeded</summary>
    WriteSucceeded,
    /// <summary>WriteFailed.</summary><summary>WriteFailed</summary>
    WriteFailed,
    /// <summary>ScreenOpened.</summary><summary>ScreenOpened</summary>
    ScreenOpened,
    /// <summary>ScreenClosed.</summary><summary>ScreenClosed</summary>
    ScreenClosed,
}

/// <summary>Kind of step performed by an HMI action.</summary>
public enum HmiActionType
{
    /// <summary>SetValue.</summary>
    SetValue,
    /// <summary>ToggleBoolean.</summary>
    ToggleBoolean,
    /// <summary>CopyValue.</summary>
    CopyValue,
    /// <summary>WriteTag.</summary>
    WriteTag,
    /// <summary>Delay.</summary>
    Delay,
    /// <summary>Pulse.</summary>
    Pulse,
    /// <summary>NavigateScreen.</summary>
    NavigateScreen,
    /// <summary>OpenFaceplate.</summary>
    OpenFaceplate,
    /// <summary>ShowMessage.</summary>
    ShowMessage,
    /// <summary>SetFocus.</summary>
    SetFocus,
    /// <summary>OpenPopup.</summary>
    OpenPopup,
    /// <summary>ClosePopup.</summary>
    ClosePopup,
    /// <summary>TogglePopup.</summary>
    TogglePopup,
    /// <summary>NavigateBack.</summary>
    NavigateBack,
    /// <summary>NavigateForward.</summary>
    NavigateForward,
    /// <summary>ToggleNavigationMenu.</summary>
    ToggleNavigationMenu,
    /// <summary>InvokeComponentCommand.</summary>
    InvokeComponentCommand,
    /// <summary>RequireValue.</summary>
    RequireValue,
    /// <summary>WaitForValue.</summary>
    WaitForValue,
}

/// <summary>Typed argument accepted by an HMI action definition.</summary>
public enum HmiActionArgumentType
{
    /// <summary>String.</summary><summary>String</summary>
    String,
    /// <summary>Boolean.</summary><summary>Boolean</summary>
    Boolean,
    /// <summary>Integer.</summary><summary>Integer</summary>
    Integer,
    /// <summary>Double.</summary><summary>Double</summary>
    Double,
}
