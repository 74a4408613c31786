/*
 * Turns a preview request into a ScreenPreviewImage.
 */
namespace DrareTor.Studio.Services.Preview;

public interface IScreenPreviewRenderer
{
    Task<ScreenPreviewImage> RenderAsync(
        ScreenPreviewRequest request,
        CancellationToken cancellationToken = default);
}

public static class ScreenPreviewLimits
{
    /// <summary>
    /// The cap is 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    public const int MaxResponseBytes = 8 * 1024 * 1024;
}
