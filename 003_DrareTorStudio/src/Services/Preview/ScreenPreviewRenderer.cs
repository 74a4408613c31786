namespace DrareTor.Studio.Services.Preview;

/// <summary>
/// Renders a scene to a PNG through a fresh <see cref="IPreviewSurface"/> per request: sizes the image,
/// prepares the surface, applies the scene and captures it. Any failure on the way is reported as a
/// <see cref="ScreenPreviewException"/> naming the stage.
/// </summary>
public sealed class ScreenPreviewRenderer : IScreenPreviewRenderer
{
    public const int MinimumSide = 16;
    public const int MaximumSide = 4096;

    private readonly Func<int, int, IPreviewSurface> _surfaces;

    public ScreenPreviewRenderer(Func<int, int, IPreviewSurface> surfaces)
    {
        _surfaces = surfaces ?? throw new ArgumentNullException(nameof(surfaces));
    }

    public async Task<ScreenPreviewImage> RenderAsync(
        ScreenPreviewRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null scene is rejected here, before a surface exists, so it never reaches the stage
        // wrapping below.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Scene);
        var diagnostics = new List<string>();
        var (width, height) = SizeOf(request, diagnostics);

        // The stage names the step in progress. A failure in the factory itself is reported as
        // "surface".
        var stage = "surface";
        IPreviewSurface? surface = null;
        try
        {
            surface = _surfaces(width, height);
            stage = "prepare";
            await surface.PrepareAsync(cancellationToken);
            stage = "scene";
            await surface.ApplySceneAsync(request.Scene, cancellationToken);
            stage = "capture";
            var png = await surface.CaptureAsync(cancellationToken);
            if (png.Length == 0)
                throw new ScreenPreviewException(stage, "The surface returned an empty image.");
            return new ScreenPreviewImage(png, surface.PixelWidth, surface.PixelHeight, diagnostics);
        }
        catch (Exception exception) when (exception is not (OperationCanceledException or ScreenPreviewException))
        {
            // Cancellation and ScreenPreviewException pass through unchanged. Any other failure is
            // wrapped once, with the stage it happened in.
            throw new ScreenPreviewException(stage, exception.Message, exception);
        }
        finally
        {
            // The surface is disposed on success, failure and cancellation, and only if the
            // factory returned one.
            if (surface is not null)
                await surface.DisposeAsync();
        }
    }

    /// <summary>The pixel size: the scene's design size when none is asked for, the scene's proportions when one side is.</summary>
    private static (int Width, int Height) SizeOf(ScreenPreviewRequest request, List<string> diagnostics)
    {
        var designWidth = request.Scene.DesignWidth;
        var designHeight = request.Scene.DesignHeight;
        var width = request.Width;
        var height = request.Height;
        if (width <= 0 && height <= 0)
        {
            width = (int)Math.Round(designWidth);
            height = (int)Math.Round(designHeight);
        }
        else if (width <= 0)
        {
            // A design size of 800x600 with only a height of 300 asked for gives a width of 400.
            // With a design height of 0 the image is square.
            width = designHeight > 0 ? (int)Math.Round(height * designWidth / designHeight) : height;
        }
        else if (height <= 0)
        {
            height = designWidth > 0 ? (int)Math.Round(width * designHeight / designWidth) : width;
        }

        // Clamping comes after the missing side is derived. Asking for 10000 wide with a 0x0
        // design gives 4096x4096. A 0x0 request with a 0x0 design gives 16x16.
        var clampedWidth = Math.Clamp(width, MinimumSide, MaximumSide);
        var clampedHeight = Math.Clamp(height, MinimumSide, MaximumSide);
        if (clampedWidth != width || clampedHeight != height)
            diagnostics.Add($"The image size {width}x{height} was clamped to {clampedWidth}x{clampedHeight} ({MinimumSide} to {MaximumSide} pixels a side).");
        return (clampedWidth, clampedHeight);
    }
}
