namespace DrareTor.Studio.Services.Preview;

/// <summary>A rendered preview: the PNG bytes, their pixel size and what the renderer had to adjust.</summary>
public sealed record ScreenPreviewImage(byte[] Png, int PixelWidth, int PixelHeight, IReadOnlyList<string> Diagnostics);
