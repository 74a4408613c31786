namespace DrareTor.Rendering.Core;

/// <summary>A value, its quality and its display form, as a scene is projected with known values.</summary>
public sealed record RenderTagValue(object? Value, string Quality, object? DisplayValue);
