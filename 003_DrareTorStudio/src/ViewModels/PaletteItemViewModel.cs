namespace DrareTor.Studio.ViewModels;

/// <summary>A node kind offered by the components palette; <see cref="Kind"/> is the scene node kind it inserts.</summary>
public sealed record PaletteItemViewModel(string Kind, string DisplayName, string Description, string Category);
