/*
 * Converts between XML tag-library text and lists of TagDefinition objects. Parse reads a <Tags>
 * document and checks each <Tag> element in a fixed order. Any element that fails a check is
 * skipped with a diagnostic, and the tag list is returned only when no error diagnostic was
 * collected. Serialize writes tags sorted by id, always emitting the core attributes and optional
 * ones only when set, with defaults chosen so Parse restores the omitted values. The helpers
 * append to a diagnostics list owned by the caller and take line and column from XML line info.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

/// <summary>
/// Serializes and parses standalone device Tag libraries.  Runtime values and quality are never tag-file data.
/// </summary>
public sealed partial class TagMetaMlSerializer
{
    /// <summary>
    /// Reads a portable Tag library without touching the object model, device library or runtime cache.
    /// </summary>
    public MetaMlParseResult<IReadOnlyList<TagDefinition>> Parse(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var diagnostics = new List<MetaMlDiagnostic>();
        XDocument document;
        try { document = XDocument.Parse(source, LoadOptions.SetLineInfo); }
        catch (XmlException exception) { return new MetaMlParseResult<IReadOnlyList<TagDefinition>>(null, [new MetaMlDiagnostic("TAG001", DiagnosticSeverity.Error, exception.Message, exception.LineNumber, exception.LinePosition)]); }
        var root = document.Root;
        // A missing or wrong root ends parsing at once with only this diagnostic, and no Tag
        // element is read.
        if (root is null || root.Name != "Tags") return new MetaMlParseResult<IReadOnlyList<TagDefinition>>(null, [Diagnostic("TAG002", "The document root must be <Tags>.", root)]);
        // Only schemaVersion is allowed on the root. Extra attributes add TAG010, but parsing goes
        // on.
        ValidateAttributes(root, ["schemaVersion"], diagnostics);
        var schemaVersion = (string?)root.Attribute("schemaVersion");
        // Schema problems are recorded without stopping, so tags are still checked and every
        // diagnostic is reported, though the final result value will be null.
        if (string.IsNullOrWhiteSpace(schemaVersion)) diagnostics.Add(Diagnostic("TAG003", "Attribute 'schemaVersion' is required on <Tags>.", root));
        else if (!ProjectSchema.IsSupported(schemaVersion)) diagnostics.Add(Diagnostic("TAG004", $"Schema version '{schemaVersion}' is not supported.", root));
        var tags = new List<TagDefinition>();
        // Ordinal comparison makes ids case-sensitive, so "Line.Temp" and "line.Temp" are
        // distinct.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Only direct child elements are visited; text and comments between them are ignored.
        foreach (var element in root.Elements())
        {
            if (element.Name != "Tag") { diagnostics.Add(Diagnostic("TAG005", $"Element <{element.Name.LocalName}> is not supported inside <Tags>.", element)); continue; }
            // Unknown attributes are reported but do not skip the tag, so later checks still run
            // and report their own problems.
            ValidateAttributes(element, ["id", "name", "description", "folderId", "deviceId", "connectionId", "dataType", "unit", "protocol", "address", "pollIntervalMs", "testValue", "writable", "enabled", "scale", "offset", "lowAlarm", "highAlarm", "byteOrder", "wordOrder", "opcNamespaceUri", "opcBrowsePath", "opcSourceName", "opcSourceDataType", "opcSourceWritable", "sourceStatus", "lastSourceCheckUtc"], diagnostics);
            var id = (string?)element.Attribute("id"); var dataType = (string?)element.Attribute("dataType");
            // An invalid id skips the tag before it is added to ids, so it cannot cause a later
            // duplicate report.
            if (string.IsNullOrWhiteSpace(id) || !TagPathPattern().IsMatch(id)) { diagnostics.Add(Diagnostic("TAG006", "Tag id must be a symbolic path.", element.Attribute("id") ?? (XObject)element)); continue; }
            // The first tag with an id is kept and each later one is rejected.
            if (!ids.Add(id)) { diagnostics.Add(Diagnostic("TAG007", $"Tag id '{id}' is duplicated.", element)); continue; }
            if (!Enum.TryParse<TagDataType>(dataType, true, out var parsedDataType)) { diagnostics.Add(Diagnostic("TAG008", $"Tag data type '{dataType}' is not supported.", element.Attribute("dataType") ?? (XObject)element)); continue; }
            // A missing protocol defaults to Simulator.
            var protocolText = (string?)element.Attribute("protocol") ?? nameof(TagProtocol.Simulator);
            if (!Enum.TryParse<TagProtocol>(protocolText, true, out var protocol)) { diagnostics.Add(Diagnostic("TAG014", $"Tag protocol '{protocolText}' is not supported.", element.Attribute("protocol") ?? (XObject)element)); continue; }
            // A missing value defaults to 1000. The range is inclusive, so "100" and "60000" pass
            // while "50" or "abc" fail.
            if (!int.TryParse((string?)element.Attribute("pollIntervalMs") ?? "1000", NumberStyles.Integer, CultureInfo.InvariantCulture, out var pollIntervalMilliseconds) || pollIntervalMilliseconds is < 100 or > 60_000) { diagnostics.Add(Diagnostic("TAG015", "Tag 'pollIntervalMs' must be between 100 and 60000.", element.Attribute("pollIntervalMs") ?? (XObject)element)); continue; }
            var address = (string?)element.Attribute("address"); var deviceId = (string?)element.Attribute("deviceId");
            // Only a Simulator tag with no deviceId attribute may omit the address. Any deviceId,
            // even an empty one, or any other protocol requires a non-blank address.
            if ((deviceId is not null || protocol != TagProtocol.Simulator) && string.IsNullOrWhiteSpace(address)) { diagnostics.Add(Diagnostic("TAG016", $"Tag protocol '{protocol}' requires an address.", element)); continue; }
            // A missing writable defaults to false and a missing enabled to true; a failure can
            // only come from a present attribute, so the diagnostic always has a position.
            if (!bool.TryParse((string?)element.Attribute("writable") ?? bool.FalseString, out var writable)) { diagnostics.Add(Diagnostic("TAG009", "Tag 'writable' must be true or false.", element.Attribute("writable"))); continue; }
            if (!bool.TryParse((string?)element.Attribute("enabled") ?? bool.TrueString, out var enabled)) { diagnostics.Add(Diagnostic("TAG017", "Tag 'enabled' must be true or false.", element.Attribute("enabled"))); continue; }
            // An absent or invalid value falls back to the default. An invalid one has already
            // added TAG013, so the overall result will still be null.
            var scale = ReadOptionalDouble(element, "scale", diagnostics) ?? 1.0;
            var offset = ReadOptionalDouble(element, "offset", diagnostics) ?? 0.0;
            // A zero scale can only come from a present attribute, since the fallback is 1.0.
            if (scale == 0.0) { diagnostics.Add(Diagnostic("TAG018", "Tag 'scale' cannot be zero.", element.Attribute("scale"))); continue; }
            var lowAlarm = ReadOptionalDouble(element, "lowAlarm", diagnostics); var highAlarm = ReadOptionalDouble(element, "highAlarm", diagnostics);
            // A present but invalid alarm value skips the tag; ReadOptionalDouble has already
            // recorded TAG013, so no second diagnostic is added.
            if ((element.Attribute("lowAlarm") is not null && lowAlarm is null) || (element.Attribute("highAlarm") is not null && highAlarm is null)) continue;
            // Alarm limits are accepted only for Integer and Double tags.
            if ((lowAlarm is not null || highAlarm is not null) && parsedDataType is not (TagDataType.Integer or TagDataType.Double)) { diagnostics.Add(Diagnostic("TAG011", "Alarm limits are supported only for numeric tags.", element)); continue; }
            // Equal limits are rejected too, for example lowAlarm 10 with highAlarm 10.
            if (lowAlarm is not null && highAlarm is not null && lowAlarm.Value >= highAlarm.Value) { diagnostics.Add(Diagnostic("TAG012", "Tag lowAlarm must be less than highAlarm.", element)); continue; }
            // The parse results are not checked. When an attribute is absent, the initializer
            // below substitutes an explicit default instead of the parsed value.
            Enum.TryParse((string?)element.Attribute("byteOrder"), true, out ModbusByteOrder byteOrder);
            Enum.TryParse((string?)element.Attribute("wordOrder"), true, out ModbusWordOrder wordOrder);
            Enum.TryParse((string?)element.Attribute("sourceStatus"), true, out TagSourceStatus sourceStatus);
            // Absent or unparseable values both become null.
            bool? opcSourceWritable = bool.TryParse((string?)element.Attribute("opcSourceWritable"), out var opcWritable) ? opcWritable : null;
            // A timestamp without an offset is taken as UTC, and any offset is converted to zero,
            // so "2020-01-01T02:00:00+02:00" is stored as midnight UTC.
            DateTimeOffset? lastSourceCheckUtc = DateTimeOffset.TryParse((string?)element.Attribute("lastSourceCheckUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var checkedAt) ? checkedAt : null;
            // The default Name is the last path segment, so id "Plant.Line1.Temp" gets the name
            // "Temp".
            tags.Add(new TagDefinition(id, parsedDataType)
            {
                Name = (string?)element.Attribute("name") ?? id.Split('.').Last(),
                Description = (string?)element.Attribute("description") ?? string.Empty,
                FolderId = (string?)element.Attribute("folderId"),
                DeviceId = deviceId,
                ConnectionId = (string?)element.Attribute("connectionId"),
                Unit = (string?)element.Attribute("unit") ?? string.Empty,
                Protocol = protocol,
                Address = address,
                PollIntervalMs = pollIntervalMilliseconds,
                TestValue = (string?)element.Attribute("testValue"),
                Writable = writable,
                Enabled = enabled,
                Scale = scale,
                Offset = offset,
                LowAlarm = lowAlarm,
                HighAlarm = highAlarm,
                ByteOrder = element.Attribute("byteOrder") is null ? ModbusByteOrder.BigEndian : byteOrder,
                WordOrder = element.Attribute("wordOrder") is null ? ModbusWordOrder.HighWordFirst : wordOrder,
                OpcNamespaceUri = (string?)element.Attribute("opcNamespaceUri"),
                OpcBrowsePath = (string?)element.Attribute("opcBrowsePath"),
                OpcSourceName = (string?)element.Attribute("opcSourceName"),
                OpcSourceDataType = (string?)element.Attribute("opcSourceDataType"),
                OpcSourceWritable = opcSourceWritable,
                SourceStatus = element.Attribute("sourceStatus") is null ? TagSourceStatus.Unknown : sourceStatus,
                LastSourceCheckUtc = lastSourceCheckUtc
            });
        }
        // Every diagnostic built here has Error severity, so any diagnostic at all yields a null
        // value alongside the full list.
        return diagnostics.Any(item => item.Severity == DiagnosticSeverity.Error) ? new MetaMlParseResult<IReadOnlyList<TagDefinition>>(null, diagnostics) : new MetaMlParseResult<IReadOnlyList<TagDefinition>>(tags, diagnostics);
    }

    /// <summary>
    /// Writes the tags as a &lt;Tags&gt; document that Parse can read back.
    /// </summary>
    public string Serialize(IEnumerable<TagDefinition> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);
        // The schema version is always written as "1.0", whatever version the tags were parsed
        // from.
        var root = new XElement("Tags", new XAttribute("schemaVersion", "1.0"));
        // Ordinal sorting by id keeps the output order stable whatever order the input has.
        foreach (var tag in tags.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            var element = new XElement("Tag",
                new XAttribute("id", tag.Id),
                new XAttribute("name", string.IsNullOrWhiteSpace(tag.Name) ? tag.Id.Split('.').Last() : tag.Name),
                new XAttribute("dataType", tag.DataType),
                new XAttribute("unit", tag.Unit),
                new XAttribute("protocol", tag.Protocol),
                new XAttribute("pollIntervalMs", tag.PollIntervalMs),
                new XAttribute("writable", tag.Writable),
                new XAttribute("enabled", tag.Enabled),
                new XAttribute("scale", tag.Scale.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("offset", tag.Offset.ToString("R", CultureInfo.InvariantCulture)));
            // Blank or whitespace-only strings are omitted, so after Parse they come back as null,
            // or as empty for description.
            if (!string.IsNullOrWhiteSpace(tag.Description)) element.Add(new XAttribute("description", tag.Description));
            if (!string.IsNullOrWhiteSpace(tag.FolderId)) element.Add(new XAttribute("folderId", tag.FolderId));
            if (!string.IsNullOrWhiteSpace(tag.DeviceId)) element.Add(new XAttribute("deviceId", tag.DeviceId));
            if (!string.IsNullOrWhiteSpace(tag.ConnectionId)) element.Add(new XAttribute("connectionId", tag.ConnectionId));
            if (!string.IsNullOrWhiteSpace(tag.Address)) element.Add(new XAttribute("address", tag.Address));
            // TestValue is written even when empty, unlike the string attributes above it.
            if (tag.TestValue is not null) element.Add(new XAttribute("testValue", tag.TestValue));
            if (tag.LowAlarm is not null) element.Add(new XAttribute("lowAlarm", tag.LowAlarm.Value.ToString("R", CultureInfo.InvariantCulture)));
            if (tag.HighAlarm is not null) element.Add(new XAttribute("highAlarm", tag.HighAlarm.Value.ToString("R", CultureInfo.InvariantCulture)));
            // Byte and word order are written only for ModbusTcp. Tags with other protocols read
            // back with the BigEndian and HighWordFirst defaults.
            if (tag.Protocol == TagProtocol.ModbusTcp)
            {
                element.Add(new XAttribute("byteOrder", tag.ByteOrder));
                element.Add(new XAttribute("wordOrder", tag.WordOrder));
            }
            if (!string.IsNullOrWhiteSpace(tag.OpcNamespaceUri)) element.Add(new XAttribute("opcNamespaceUri", tag.OpcNamespaceUri));
            if (!string.IsNullOrWhiteSpace(tag.OpcBrowsePath)) element.Add(new XAttribute("opcBrowsePath", tag.OpcBrowsePath));
            if (!string.IsNullOrWhiteSpace(tag.OpcSourceName)) element.Add(new XAttribute("opcSourceName", tag.OpcSourceName));
            if (!string.IsNullOrWhiteSpace(tag.OpcSourceDataType)) element.Add(new XAttribute("opcSourceDataType", tag.OpcSourceDataType));
            if (tag.OpcSourceWritable is not null) element.Add(new XAttribute("opcSourceWritable", tag.OpcSourceWritable.Value));
            // Unknown is omitted because Parse restores Unknown when the attribute is absent.
            if (tag.SourceStatus != TagSourceStatus.Unknown) element.Add(new XAttribute("sourceStatus", tag.SourceStatus));
            // ISO 8601 round-trip text in UTC, which Parse reads back with the same instant.
            if (tag.LastSourceCheckUtc is not null) element.Add(new XAttribute("lastSourceCheckUtc", tag.LastSourceCheckUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
            root.Add(element);
        }
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString();
    }

    /// <summary>
    /// Returns null both when the attribute is absent and when it is invalid, so callers that care
    /// must check whether the attribute exists. NumberStyles.Float accepts exponents, so "1e3"
    /// gives 1000, but "1,000", "NaN" and "Infinity" add TAG013.
    /// </summary>
    private static double? ReadOptionalDouble(XElement element, string attributeName, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var attribute = element.Attribute(attributeName);
        if (attribute is null) return null;
        if (double.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)) return value;
        diagnostics.Add(Diagnostic("TAG013", $"Tag '{attributeName}' must be a finite number.", attribute));
        return null;
    }

    /// <summary>
    /// Matching is on the local name only, so a prefixed attribute whose local name is allowed
    /// passes. Namespace declarations are never reported.
    /// </summary>
    private static void ValidateAttributes(XElement element, IEnumerable<string> names, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var allowed = names.ToHashSet(StringComparer.Ordinal);
        foreach (var attribute in element.Attributes().Where(item => !item.IsNamespaceDeclaration)) if (!allowed.Contains(attribute.Name.LocalName)) diagnostics.Add(Diagnostic("TAG010", $"Attribute '{attribute.Name.LocalName}' is not allowed on <{element.Name.LocalName}>.", attribute));
    }

    /// <summary>
    /// Every diagnostic is an Error. When the source is null or has no line info, line and column
    /// are 0.
    /// </summary>
    private static MetaMlDiagnostic Diagnostic(string code, string message, XObject? source) { var info = (IXmlLineInfo?)source; return new MetaMlDiagnostic(code, DiagnosticSeverity.Error, message, info is not null && info.HasLineInfo() ? info.LineNumber : 0, info is not null && info.HasLineInfo() ? info.LinePosition : 0); }

    /// <summary>
    /// Accepts dot-separated segments that each start with a letter or underscore, such as
    /// "Plant.Line_1.temp-a". It rejects "1.x", "a..b" and a trailing dot.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_-]*(\.[A-Za-z_][A-Za-z0-9_-]*)*$", RegexOptions.CultureInvariant)]
    private static partial Regex TagPathPattern();
}
