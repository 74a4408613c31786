/*
 * Builds SVG text, WPF preview images and cached SVG files from catalog symbol definitions, and
 * lists image files in a per-user library folder. CreateSvg and CreatePreviewImage both take
 * colors and stroke widths from LayerStyle, so the saved SVG and the on-screen preview look the
 * same. Selection strings join a fixed prefix to a symbol id, and TryParseSelection accepts one
 * only if the catalog knows that id. MaterializeToCache writes CreateSvg's output to a temp folder
 * and rewrites the file only when its text has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

public static class StandardImageLibrary
{
    /// <summary>
    /// FindPersonalImages matches these ignoring case, so ".PNG" counts as well as ".png".
    /// </summary>
    private static readonly string[] SupportedExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".svg"];

    public const string SelectionPrefix = "standard:";
    private const string BodyFill = "#263A5B";
    private const string BodyStroke = "#3B82F6";
    private const string AccentFill = "#60A5FA";
    private const string AccentStroke = "#DBEAFE";
    private const string DetailStroke = "#93C5FD";

    public static IReadOnlyList<IndustrialSymbolDefinition> Images => IndustrialSymbolCatalog.All;

    public static string PersonalLibraryDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "DrareTor Library",
        "Images");

    /// <summary>
    /// For example, "pump" gives "standard:pump".
    /// </summary>
    public static string SelectionId(string symbolId)
    {
        return SelectionPrefix + symbolId;
    }

    /// <summary>
    /// The prefix check is ordinal and case-sensitive, and a bare "standard:" is rejected by the
    /// length test. When the catalog lookup fails, symbolId still holds the suffix but the method
    /// returns false.
    /// </summary>
    public static bool TryParseSelection(string value, out string symbolId)
    {
        if (value.StartsWith(SelectionPrefix, StringComparison.Ordinal) &&
            value.Length > SelectionPrefix.Length)
        {
            symbolId = value[SelectionPrefix.Length..];

            return IndustrialSymbolCatalog.Find(symbolId) is not null;
        }

        symbolId = string.Empty;

        return false;
    }

    public static string CreateSvg(IndustrialSymbolDefinition symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        // Building every element in the SVG namespace makes the output carry it as the default
        // xmlns.
        XNamespace svg = "http://www.w3.org/2000/svg";
        var paths = symbol.Layers.Select(layer =>
        {
            var (fill, stroke, strokeWidth) = LayerStyle(layer);

            return new XElement(
                svg + "path",
                new XAttribute("data-draretor-role", layer.Role.ToString().ToLowerInvariant()),
                new XAttribute("d", layer.PathData),
                new XAttribute("fill", fill),
                new XAttribute("stroke", stroke),
                new XAttribute("stroke-width", strokeWidth),
                new XAttribute("stroke-linecap", "round"),
                new XAttribute("stroke-linejoin", "round"));
        });
        // The viewBox is fixed at 100 by 100, so layer path data is read in 0–100 coordinates.
        // Width and height use the invariant culture so decimals are written with a dot.
        var document = new XDocument(
            new XElement(
                svg + "svg",
                new XAttribute("viewBox", "0 0 100 100"),
                new XAttribute("width", symbol.DefaultWidth.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("height", symbol.DefaultHeight.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("preserveAspectRatio", "xMidYMid meet"),
                new XElement(svg + "title", symbol.DisplayNameEn),
                paths));

        // The output is one compact line, and MaterializeToCache compares this exact string
        // against the cached file.
        return document.ToString(SaveOptions.DisableFormatting);
    }

    public static ImageSource CreatePreviewImage(IndustrialSymbolDefinition symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        // The clip matches the SVG viewBox, so path parts outside 0–100 are hidden here too.
        var drawing = new DrawingGroup
        {
            ClipGeometry = new RectangleGeometry(new Rect(0, 0, 100, 100))
        };
        // This transparent square makes the drawing's bounds the full 0–100 box even when the
        // paths are smaller, so the preview keeps the same framing as the SVG.
        drawing.Children.Add(new GeometryDrawing(
            Brushes.Transparent,
            null,
            new RectangleGeometry(new Rect(0, 0, 100, 100))));

        foreach (var layer in symbol.Layers)
        {
            var (fill, stroke, strokeWidth) = LayerStyle(layer);
            // Geometry.Parse throws if the path data is not valid path markup.
            var geometry = Geometry.Parse(layer.PathData);
            // "none" from LayerStyle means no fill, which matches the SVG fill attribute.
            var fillBrush = fill == "none" ? null : FrozenBrush(fill);
            var pen = new Pen(FrozenBrush(stroke), strokeWidth)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            // Frozen objects are read-only and can be used from other threads.
            if (pen.CanFreeze) pen.Freeze();
            if (geometry.CanFreeze) geometry.Freeze();
            drawing.Children.Add(new GeometryDrawing(fillBrush, pen, geometry));
        }

        if (drawing.CanFreeze) drawing.Freeze();
        var image = new DrawingImage(drawing);
        if (image.CanFreeze) image.Freeze();
        return image;
    }

    public static string MaterializeToCache(string symbolId)
    {
        var image = IndustrialSymbolCatalog.Find(symbolId) ??
            throw new ArgumentException($"Unknown standard image '{symbolId}'.", nameof(symbolId));

        // The versioned folder name keeps these files apart from other folders under the same
        // parent.
        var directory = Path.Combine(Path.GetTempPath(), "DrareTor", "standard-images", "v3");
        Directory.CreateDirectory(directory);

        // Characters other than letters, digits, '-' and '_' become '_', so "a/b" gives "a_b.svg".
        var safeName = new string(image.Id.Select(character =>
            char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_').ToArray());
        var path = Path.Combine(directory, safeName + ".svg");
        var svg = CreateSvg(image);

        // The file is written only when it is missing or its text differs, and it is saved as
        // UTF-8 without a BOM.
        if (!File.Exists(path) ||
            !string.Equals(File.ReadAllText(path, Encoding.UTF8), svg, StringComparison.Ordinal))
        {
            File.WriteAllText(path, svg, new UTF8Encoding(false));
        }

        return path;
    }

    public static IReadOnlyList<string> FindPersonalImages()
    {
        var directory = PersonalLibraryDirectory;
        // A missing library folder gives an empty list instead of an error.
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        try
        {
            // Files in subfolders are included and sorted by bare file name, ignoring case, under
            // the current culture. Because ToArray runs inside the try, any failure drops the
            // whole result.
            return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Where(path => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .OrderBy(path => Path.GetFileNameWithoutExtension(path), StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static (string Fill, string Stroke, double StrokeWidth) LayerStyle(
        IndustrialSymbolLayerDefinition layer)
    {
        // Detail layers are never filled. Any role other than Accent or Detail gets the body
        // style, which has the thickest stroke (2.2).
        return layer.Role switch
        {
            IndustrialSymbolLayerRole.Accent => (layer.FillEnabled ? AccentFill : "none", AccentStroke, 1.6),
            IndustrialSymbolLayerRole.Detail => ("none", DetailStroke, 1.8),
            _ => (layer.FillEnabled ? BodyFill : "none", BodyStroke, 2.2)
        };
    }

    private static SolidColorBrush FrozenBrush(string color)
    {
        // This parses hex strings such as "#263A5B". Freezing the brush lets it be shared by
        // frozen pens and drawings.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
