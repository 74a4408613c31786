namespace DrareTor.ProjectModel;

/// <summary>Kind of a canonical asset library row.</summary>
public enum ProjectAssetKind
{
    /// <summary>Portable Network Graphics image.</summary><summary>PNG image.</summary>
    Png,
    /// <summary>JPEG image.</summary><summary>JPEG image.</summary>
    Jpeg,
    /// <summary>Scalable Vector Graphics image.</summary><summary>SVG image.</summary>
    Svg,
    /// <summary>Windows Bitmap image.</summary><summary>BMP image.</summary>
    Bmp,
    /// <summary>GIF bitmap image.</summary><summary>GIF image.</summary>
    Gif,
    /// <summary>WebP bitmap image.</summary><summary>WebP image.</summary>
    WebP,
}
