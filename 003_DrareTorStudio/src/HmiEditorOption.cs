namespace DrareTor.Studio;

/// <summary>One choice of an HMI editor's picker: the value and how it is shown.</summary>
public sealed record HmiEditorOption<T>(T Value, string DisplayName, string Description);
