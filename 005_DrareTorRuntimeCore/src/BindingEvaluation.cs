namespace DrareTor.Runtime.Core;

/// <summary>
/// What a property binding makes of its source: the value for the target property, or that the node is hidden,
/// or that it is drawn in its alarm style.
/// </summary>
public sealed record BindingEvaluation(object? Value, bool Hide = false, bool AlarmStyle = false);
