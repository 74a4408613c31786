namespace DrareTor.Studio.ViewModels;

/// <summary>A key of a library (component) instance renamed from <see cref="OldKey"/> to <see cref="NewKey"/>.</summary>
public sealed record InstanceKeyChange(string OldKey, string NewKey);
