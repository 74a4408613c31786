/*
 * A surface with a fixed pixel size that takes a RenderScene, captures it as bytes, and is
 * disposed asynchronously.
 */
using DrareTor.Rendering.Core;

namespace DrareTor.Studio.Services.Preview;

public interface IPreviewSurface : IAsyncDisposable
{
    int PixelWidth { get; }
    int PixelHeight { get; }
    Task PrepareAsync(CancellationToken cancellationToken);
    Task ApplySceneAsync(RenderScene scene, CancellationToken cancellationToken);
    Task<byte[]> CaptureAsync(CancellationToken cancellationToken);
}
