/*
 * Turns an SVG file into editable vector path nodes. Import first runs the file through
 * SvgAssetSanitizer and parses the result, then reads the document's viewBox once. It then walks
 * each geometry element that is not inside a defs, clipPath, mask or symbol container, converts
 * the element to path data with ToPathData, and resolves paint settings by walking up its
 * ancestors. Every node takes the document viewBox as both its size and its path coordinate frame,
 * so all nodes overlay the same canvas. A transform anywhere on the chain aborts the whole import,
 * and so does a document that yields no usable geometry.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.ProjectSystem;

public static class SvgVectorImporter
{
    /// <summary>
    /// Matched on the local name only, ignoring case, so a namespace prefix on an element does not
    /// stop it from being found.
    /// </summary>
    private static readonly HashSet<string> GeometryElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "path", "rect", "circle", "ellipse", "line", "polyline", "polygon"
    };

    /// <summary>
    /// Geometry under any of these ancestors is skipped, at any depth.
    /// </summary>
    private static readonly HashSet<string> NonRenderedContainers = new(StringComparer.OrdinalIgnoreCase)
    {
        "defs", "clipPath", "mask", "symbol"
    };

    public static SvgVectorImportResult Import(string sourcePath)
    {
        var sanitized = SvgAssetSanitizer.Sanitize(sourcePath);
        var document = XDocument.Parse(sanitized.Content);
        var root = document.Root ?? throw new InvalidDataException("The SVG document has no root element.");
        var viewBox = ParseViewBox(root);
        var nodes = new List<VectorGraphicNode>();
        var index = 0;
        // DescendantsAndSelf walks in document order, so the running index and the default names
        // follow the order shapes appear in the file.
        foreach (var element in root.DescendantsAndSelf().Where(item => GeometryElements.Contains(item.Name.LocalName)))
        {
            if (element.Ancestors().Any(item => NonRenderedContainers.Contains(item.Name.LocalName))) continue;
            // The check also covers the element itself, so a transform on a single shape throws
            // rather than being skipped.
            if (element.AncestorsAndSelf().Any(item => !string.IsNullOrWhiteSpace(Attribute(item, "transform"))))
            {
                throw new InvalidDataException("Editable SVG import does not support transformed groups. Save the SVG with transforms expanded to paths and try again.");
            }
            var path = ToPathData(element);
            // Degenerate shapes are dropped before the index is incremented, so default names stay
            // consecutive.
            if (string.IsNullOrWhiteSpace(path)) continue;
            index++;
            // Open shapes (line, polyline) default to no fill. Every other shape gets a dark
            // default fill when no fill is declared on it or any ancestor.
            var fill = InheritedAttribute(element, "fill") ?? (element.Name.LocalName.Equals("line", StringComparison.OrdinalIgnoreCase) || element.Name.LocalName.Equals("polyline", StringComparison.OrdinalIgnoreCase) ? "none" : "#263A5B");
            var stroke = InheritedAttribute(element, "stroke") ?? "#6AA7FF";
            var opacity = Number(InheritedAttribute(element, "opacity"), 1);
            // Only the nearest declared opacity is used, multiplied in. For example, opacity 0.5
            // with fill-opacity 0.8 gives 0.4 before clamping.
            var fillOpacity = Number(InheritedAttribute(element, "fill-opacity"), 1) * opacity;
            var strokeOpacity = Number(InheritedAttribute(element, "stroke-opacity"), 1) * opacity;
            // The id is a fresh GUID in N format, so importing the same file twice gives different
            // ids.
            nodes.Add(new VectorGraphicNode($"svg_{Guid.NewGuid():N}", VectorGraphicKind.Path)
            {
                Name = Attribute(element, "id") ?? $"SVG {index}", Width = viewBox.Width, Height = viewBox.Height,
                PathData = path, PathViewBoxX = viewBox.X, PathViewBoxY = viewBox.Y,
                PathViewBoxWidth = viewBox.Width, PathViewBoxHeight = viewBox.Height,
                FillEnabled = !fill.Equals("none", StringComparison.OrdinalIgnoreCase),
                Fill = fill.Equals("none", StringComparison.OrdinalIgnoreCase) ? "none" : fill,
                FillOpacity = Math.Clamp(fillOpacity, 0, 1),
                StrokeEnabled = !stroke.Equals("none", StringComparison.OrdinalIgnoreCase),
                Stroke = stroke.Equals("none", StringComparison.OrdinalIgnoreCase) ? "#6AA7FF" : stroke,
                StrokeOpacity = Math.Clamp(strokeOpacity, 0, 1),
                StrokeWidth = Math.Max(0, Number(InheritedAttribute(element, "stroke-width"), 1)),
                StrokeDash = InheritedAttribute(element, "stroke-dasharray") ?? string.Empty,
                LineCap = InheritedAttribute(element, "stroke-linecap") ?? "Round",
                LineJoin = InheritedAttribute(element, "stroke-linejoin") ?? "Round"
            });
        }
        if (nodes.Count == 0) throw new InvalidDataException("The SVG contains no supported vector geometry.");
        return new SvgVectorImportResult(nodes, sanitized.RemovedItemCount);
    }

    private static (double X, double Y, double Width, double Height) ParseViewBox(XElement root)
    {
        var values = (Attribute(root, "viewBox") ?? string.Empty).Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : double.NaN).ToArray();
        if (values.Length == 4 && values.All(double.IsFinite) && values[2] > 0 && values[3] > 0)
            return (values[0], values[1], values[2], values[3]);
        // Sizes are used only when the viewBox is missing or invalid. A trailing px is accepted, a
        // missing or unparsable size becomes 100, and anything below 1 is raised to 1.
        var width = Math.Max(1, Number(Attribute(root, "width"), 100));
        var height = Math.Max(1, Number(Attribute(root, "height"), 100));
        return (0, 0, width, height);
    }

    private static string? ToPathData(XElement element)
    {
        var name = element.Name.LocalName;
        if (name.Equals("path", StringComparison.OrdinalIgnoreCase)) return Attribute(element, "d");
        if (name.Equals("rect", StringComparison.OrdinalIgnoreCase))
        {
            var x = Number(Attribute(element, "x")); var y = Number(Attribute(element, "y"));
            var width = Number(Attribute(element, "width")); var height = Number(Attribute(element, "height"));
            // Corner radii are not read. For example, x=10, y=20, width=30, height=40 gives M10
            // 20H40V60H10Z.
            return width > 0 && height > 0 ? FormattableString.Invariant($"M{x} {y}H{x + width}V{y + height}H{x}Z") : null;
        }
        if (name.Equals("circle", StringComparison.OrdinalIgnoreCase)) return Ellipse(Number(Attribute(element, "cx")), Number(Attribute(element, "cy")), Number(Attribute(element, "r")), Number(Attribute(element, "r")));
        if (name.Equals("ellipse", StringComparison.OrdinalIgnoreCase)) return Ellipse(Number(Attribute(element, "cx")), Number(Attribute(element, "cy")), Number(Attribute(element, "rx")), Number(Attribute(element, "ry")));
        if (name.Equals("line", StringComparison.OrdinalIgnoreCase)) return FormattableString.Invariant($"M{Number(Attribute(element, "x1"))} {Number(Attribute(element, "y1"))}L{Number(Attribute(element, "x2"))} {Number(Attribute(element, "y2"))}");
        if (name.Equals("polyline", StringComparison.OrdinalIgnoreCase) || name.Equals("polygon", StringComparison.OrdinalIgnoreCase))
        {
            var raw = (Attribute(element, "points") ?? string.Empty).Trim();
            if (raw.Length == 0) return null;
            var values = raw.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
            // At least two coordinate pairs are needed, and an odd count is rejected.
            if (values.Length < 4 || values.Length % 2 != 0) return null;
            var data = new StringBuilder("M");
            // Coordinates are copied as text, not re-parsed. For example, "0,0 10,0 10,10" becomes
            // M0 0L10 0L10 10.
            for (var i = 0; i < values.Length; i += 2) data.Append(i == 0 ? string.Empty : "L").Append(values[i]).Append(' ').Append(values[i + 1]);
            if (name.Equals("polygon", StringComparison.OrdinalIgnoreCase)) data.Append('Z');
            return data.ToString();
        }
        return null;
    }

    /// <summary>
    /// Draws two half-arcs from the leftmost point to the rightmost point and back, because one arc
    /// with identical start and end points draws nothing. For example, cx=50, cy=50, r=10 gives M40
    /// 50A10 10 0 1 0 60 50A10 10 0 1 0 40 50Z.
    /// </summary>
    private static string? Ellipse(double cx, double cy, double rx, double ry) => rx > 0 && ry > 0 ? FormattableString.Invariant($"M{cx - rx} {cy}A{rx} {ry} 0 1 0 {cx + rx} {cy}A{rx} {ry} 0 1 0 {cx - rx} {cy}Z") : null;

    /// <summary>
    /// Returns the value from the closest element, itself first, that has the attribute. Only a
    /// null result moves the search upward, so an empty value still counts as found.
    /// </summary>
    private static string? InheritedAttribute(XElement element, string name)
        => element.AncestorsAndSelf().Select(item => Attribute(item, name)).FirstOrDefault(value => value is not null);

    private static string? Attribute(XElement element, string name)
        => element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// TrimEnd removes any trailing mix of p and x characters, so "12px" parses as 12. Text that
    /// fails to parse, or parses to infinity or NaN, gives the fallback.
    /// </summary>
    private static double Number(string? text, double fallback = 0)
        => double.TryParse(text?.TrimEnd('p', 'x'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : fallback;
}

public sealed record SvgVectorImportResult(IReadOnlyList<VectorGraphicNode> Nodes, int RemovedItemCount);
