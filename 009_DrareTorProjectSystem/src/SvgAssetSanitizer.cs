/*
 * Loads an SVG file with DTDs, external resolution, comments and processing instructions turned
 * off and a character cap. It then walks every element. Forbidden elements, and event-handler,
 * href or style attributes, throw InvalidDataException and reject the whole file. Unlisted
 * elements and attributes are stripped and counted. Listed attribute values that point outside the
 * document also reject the file. The cleaned markup and the removal count are returned.
 * SanitizeToCache writes that markup into a temp-folder cache under the asset id.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DrareTor.ProjectSystem;

public static class SvgAssetSanitizer
{
    /// <summary>
    /// This is 8 * 1024 * 1024 = 8,388,608 characters, passed to MaxCharactersInDocument; a longer
    /// file makes the reader throw.
    /// </summary>
    private const long MaximumCharacters = 8 * 1024 * 1024;

    private static readonly HashSet<string> AllowedElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "svg","g","defs","title","desc","path","rect","circle","ellipse",
        "line","polyline","polygon","linearGradient","radialGradient","stop",
        "clipPath","mask"
    };

    /// <summary>
    /// Forbidden names are checked before the allow list, so a match rejects the file instead of
    /// being silently removed.
    /// </summary>
    private static readonly HashSet<string> ForbiddenElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "script","foreignObject","iframe","object","embed","image","use","a","style",
        "audio","video"
    };

    /// <summary>
    /// Matching uses local names only, so a prefixed attribute such as xlink:href is seen as
    /// "href".
    /// </summary>
    private static readonly HashSet<string> AllowedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id","version","viewBox","width","height","x","y","x1","y1","x2","y2","cx","cy","r","rx","ry",
        "d","points","transform","preserveAspectRatio","fill","fill-opacity","fill-rule",
        "stroke","stroke-width","stroke-opacity","stroke-linecap","stroke-linejoin",
        "stroke-dasharray","stroke-dashoffset","opacity","gradientUnits","gradientTransform",
        "offset","stop-color","stop-opacity","clip-path","clip-rule","mask","color","data-draretor-role"
    };

    public static SvgSanitizationResult Sanitize(string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        using var stream = File.OpenRead(sourcePath);
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumCharacters,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };
        using var reader = XmlReader.Create(stream, settings);
        // Malformed XML throws XmlException here, and with DtdProcessing.Prohibit a DOCTYPE
        // declaration also throws.
        var document = XDocument.Load(reader, LoadOptions.None);
        if (document.Root is null ||
            !document.Root.Name.LocalName.Equals("svg", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The file is not an SVG document.");
        }

        var removed = 0;
        // The snapshot lets elements be removed during the loop. Descendants of a removed element
        // are still in the snapshot and still visited. A forbidden element nested inside a dropped
        // unknown element therefore still rejects the file, and each dropped child adds to the
        // count.
        foreach (var element in document.Descendants().ToArray())
        {
            var elementName = element.Name.LocalName;
            if (ForbiddenElements.Contains(elementName))
            {
                throw new InvalidDataException($"SVG element '{elementName}' is not allowed.");
            }
            if (!AllowedElements.Contains(elementName))
            {
                element.Remove();
                removed++;
                continue;
            }

            foreach (var attribute in element.Attributes().ToArray())
            {
                // xmlns declarations are kept and not counted, so the serialised output stays
                // valid XML.
                if (attribute.IsNamespaceDeclaration)
                {
                    continue;
                }
                var attributeName = attribute.Name.LocalName;
                if (attributeName.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                    attributeName.Equals("href", StringComparison.OrdinalIgnoreCase) ||
                    attributeName.Equals("style", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"SVG attribute '{attributeName}' is not allowed.");
                }
                // Each stripped attribute adds one to the same counter as stripped elements.
                if (!AllowedAttributes.Contains(attributeName))
                {
                    attribute.Remove();
                    removed++;
                    continue;
                }
                // Only attributes that survived the allow list have their values checked.
                if (ContainsExternalReference(attribute.Value))
                {
                    throw new InvalidDataException($"External SVG reference in '{attributeName}' is not allowed.");
                }
            }
        }

        // The document is serialised without indentation.
        return new SvgSanitizationResult(
            document.ToString(SaveOptions.DisableFormatting),
            removed);
    }

    public static string SanitizeToCache(string sourcePath, string assetId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        var result = Sanitize(sourcePath);
        // For example, asset id "logo" is written to <temp>/DrareTor/sanitized-svg/logo.svg,
        // replacing any earlier file. UTF8Encoding(false) writes no byte-order mark.
        var cacheDirectory = Path.Combine(Path.GetTempPath(), "DrareTor", "sanitized-svg");
        Directory.CreateDirectory(cacheDirectory);
        var path = Path.Combine(cacheDirectory, assetId + ".svg");
        File.WriteAllText(path, result.Content, new UTF8Encoding(false));
        return path;
    }

    private static bool ContainsExternalReference(string value)
    {
        var normalized = value.Trim();
        // These are case-insensitive substring tests anywhere in the value. For example,
        // "url(HTTPS:x)" returns true here before any url( parsing.
        if (normalized.Contains("javascript:", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("data:", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("http:", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("https:", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("file:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A url( reference is allowed only when its target starts with "#". "url(#grad)" returns
        // false, while "url( other.svg)" returns true after TrimStart.
        var urlIndex = normalized.IndexOf("url(", StringComparison.OrdinalIgnoreCase);
        if (urlIndex < 0)
        {
            return false;
        }
        var target = normalized[(urlIndex + 4)..].TrimStart();
        return !target.StartsWith("#", StringComparison.Ordinal);
    }
}

public sealed record SvgSanitizationResult(string Content, int RemovedItemCount);
