namespace DrareTor.ProjectModel;

/// <summary>The direction of data flow for an invokable screen parameter.</summary>
public enum ScreenParameterDirection
{
    /// <summary>The screen accepts the value from its invoker or binding.</summary>
    Input,

    /// <summary>The screen publishes the value to its invoker or binding.</summary>
    Output,

    /// <summary>The screen both accepts and publishes the value.</summary>
    InputOutput,
}
