using System.Windows;

namespace DrareTor.Studio.Experimental;

/// <summary>
/// Pure CSS-pixel → desktop-pixel mapping on page-state geometry. All inputs are plain
/// geometry values, so the mapping is exercised without any WebView: DPI and
/// logical↔physical scale.
/// </summary>
internal static class NativeProofCoordinates
{
    internal static Rect ToScreen(Rect css, Size viewport, Size browserDip, Point originPixels,
        double dpiX, double dpiY)
    {
        if (css.IsEmpty || viewport.Width <= 0 || viewport.Height <= 0 || dpiX <= 0 || dpiY <= 0 ||
            !double.IsFinite(css.X + css.Y + css.Width + css.Height + viewport.Width + viewport.Height +
                browserDip.Width + browserDip.Height + originPixels.X + originPixels.Y + dpiX + dpiY))
            return Rect.Empty;
        var horizontalScale = browserDip.Width * dpiX / viewport.Width;
        var verticalScale = browserDip.Height * dpiY / viewport.Height;
        return new Rect(
            originPixels.X + css.X * horizontalScale,
            originPixels.Y + css.Y * verticalScale,
            css.Width * horizontalScale,
            css.Height * verticalScale);
    }
}
