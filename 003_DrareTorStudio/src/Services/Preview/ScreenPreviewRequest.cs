using DrareTor.Rendering.Core;

namespace DrareTor.Studio.Services.Preview;

/// <summary>
/// One scene to draw off-screen. A side of 0 is taken from the scene's design size; when only one side is
/// given, the other keeps the scene's proportions.
/// </summary>
public sealed record ScreenPreviewRequest(RenderScene Scene, int Width, int Height);
