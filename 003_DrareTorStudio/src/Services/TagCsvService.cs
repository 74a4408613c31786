/*
 * Converts tag definitions to and from comma-separated text with a fixed header row. Serialize
 * writes one escaped row per tag in ordinal Id order. Parse splits the text into rows with a
 * quote-aware reader, and ParseRows maps the columns to fields by header name, in any order and
 * case-insensitively. Invalid rows are reported and skipped rather than aborting, so a result can
 * carry both tags and issues.
 */
using System.Globalization;
using System.Text;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

public static class TagCsvService
{
    /// <summary>
    /// Column order here must match the value order built in Serialize, because both are joined
    /// positionally.
    /// </summary>
    private static readonly string[] Headers =
    [
        "Id", "Name", "Description", "DeviceId", "ConnectionId", "Protocol", "Address",
        "DataType", "PollIntervalMs", "Unit", "Writable", "Enabled", "Scale", "Offset",
        "LowAlarm", "HighAlarm", "TestValue", "FolderId"
    ];

    /// <summary>
    /// Only these columns must exist; every other column may be absent and then reads as an empty
    /// string.
    /// </summary>
    private static readonly string[] RequiredHeaders = ["Id", "Protocol", "DataType", "PollIntervalMs"];

    public static string Serialize(IEnumerable<TagDefinition> tags)
    {
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(',', Headers));
        // Ordinal Id ordering gives the same output for the same set of tags, whatever order they
        // arrive in.
        foreach (var tag in tags.OrderBy(t => t.Id, StringComparer.Ordinal))
        {
            string[] values =
            [
                tag.Id, tag.Name, tag.Description, tag.DeviceId ?? string.Empty, tag.ConnectionId ?? string.Empty,
                tag.Protocol.ToString(), tag.Address ?? string.Empty, tag.DataType.ToString(),
                tag.PollIntervalMs.ToString(CultureInfo.InvariantCulture), tag.Unit,
                tag.Writable.ToString(CultureInfo.InvariantCulture), tag.Enabled.ToString(CultureInfo.InvariantCulture),
                tag.Scale.ToString("R", CultureInfo.InvariantCulture), tag.Offset.ToString("R", CultureInfo.InvariantCulture),
                Number(tag.LowAlarm), Number(tag.HighAlarm), tag.TestValue ?? string.Empty, tag.FolderId ?? string.Empty
            ];
            csv.AppendLine(string.Join(',', values.Select(Escape)));
        }

        return csv.ToString();
    }

    public static TagCsvImportResult Parse(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Rows are materialised because ParseRows indexes into them and needs the count.
        return ParseRows(ReadRows(source).ToArray());
    }

    /// <summary>Reads tags from a table whose first row names the columns (the rows of a CSV file or of a workbook sheet).</summary>
    internal static TagCsvImportResult ParseRows(IReadOnlyList<string[]> rows)
    {
        // Returning the empty list plus one issue means callers see the problem rather than a
        // silent zero-tag import.
        if (rows.Count == 0) return new TagCsvImportResult([], ["CSV file is empty."]);

        var columns = rows[0].Select(value => value.Trim()).ToArray();
        // Duplicates are detected case-insensitively, so "id" and "ID" clash. Blank header cells
        // are ignored and may repeat.
        if (columns.Where(name => name.Length > 0).GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1) is { } repeated)
            return new TagCsvImportResult([], [$"Column '{repeated.Key}' appears more than once."]);
        var indices = columns.Select((name, index) => (name, index)).Where(item => item.name.Length > 0).ToDictionary(
            item => item.name,
            item => item.index,
            StringComparer.OrdinalIgnoreCase);
        // A missing column or a row shorter than the header yields an empty string, which the
        // optional parsers treat as "use the default".
        string Value(string[] row, string name) => indices.TryGetValue(name, out var index) && index < row.Length
            ? row[index].Trim()
            : string.Empty;

        var issues = new List<string>();
        foreach (var required in RequiredHeaders)
        {
            if (!indices.ContainsKey(required)) issues.Add($"Required column '{required}' is missing.");
        }

        if (issues.Count > 0) return new TagCsvImportResult([], issues);

        var tags = new List<TagDefinition>();
        for (var rowIndex = 1; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            // Rows made only of blanks, such as a blank line inside the file, are skipped without
            // an issue.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            var lineNumber = rowIndex + 1;
            var id = Value(row, "Id");
            // Checks short-circuit, and any failure rejects the whole row with one generic
            // message. Missing Scale defaults to 1, Offset to 0, Writable to false and Enabled to
            // true. Enum names match ignoring case, and Enum.TryParse also accepts numeric values.
            if (string.IsNullOrWhiteSpace(id) || !Enum.TryParse<TagProtocol>(Value(row, "Protocol"), true, out var protocol) ||
                !Enum.TryParse<TagDataType>(Value(row, "DataType"), true, out var dataType) ||
                !int.TryParse(Value(row, "PollIntervalMs"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var poll) ||
                !OptionalDouble(Value(row, "LowAlarm"), out var low) || !OptionalDouble(Value(row, "HighAlarm"), out var high) ||
                !Double(Value(row, "Scale"), 1, out var scale) || !Double(Value(row, "Offset"), 0, out var offset) ||
                !Boolean(Value(row, "Writable"), false, out var writable) || !Boolean(Value(row, "Enabled"), true, out var enabled))
            {
                issues.Add($"Line {lineNumber}: invalid ID, enum, number, or boolean value.");
                continue;
            }

            tags.Add(new TagDefinition(id, dataType)
            {
                Name = Value(row, "Name"), Description = Value(row, "Description"), DeviceId = Empty(Value(row, "DeviceId")),
                ConnectionId = Empty(Value(row, "ConnectionId")), Protocol = protocol, Address = Empty(Value(row, "Address")),
                PollIntervalMs = poll, Unit = Value(row, "Unit"), Writable = writable, Enabled = enabled, Scale = scale,
                Offset = offset, LowAlarm = low, HighAlarm = high, TestValue = Empty(Value(row, "TestValue")),
                FolderId = Empty(Value(row, "FolderId"))
            });
        }

        return new TagCsvImportResult(tags, issues);
    }

    /// <summary>
    /// A quote opens quoted mode only at the start of a field; inside quotes, a doubled quote emits
    /// one quote and commas and line breaks are kept literally. CRLF, CR and LF each end a row, and
    /// a trailing line break adds no extra row. For example, a,"b,""c"" yields [a, b,"c"].
    /// </summary>
    private static IEnumerable<string[]> ReadRows(string source)
    {
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < source.Length; index++)
        {
            var character = source[index];
            if (quoted)
            {
                if (character == '"' && index + 1 < source.Length && source[index + 1] == '"')
                {
                    field.Append('"');
                    index++;
                }
                else if (character == '"') quoted = false;
                else field.Append(character);
            }
            else if (character == '"' && field.Length == 0) quoted = true;
            else if (character == ',')
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (character is '\r' or '\n')
            {
                if (character == '\r' && index + 1 < source.Length && source[index + 1] == '\n') index++;
                row.Add(field.ToString());
                field.Clear();
                yield return row.ToArray();
                row.Clear();
            }
            else field.Append(character);
        }

        // Emits the final row when the text does not end with a line break.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            yield return row.ToArray();
        }
    }

    /// <summary>
    /// Fields containing a comma, quote, CR or LF are wrapped in quotes with inner quotes doubled,
    /// e.g. a"b,c becomes "a""b,c".
    /// </summary>
    private static string Escape(string value) => value.IndexOfAny([',', '"', '\r', '\n']) < 0
        ? value
        : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// A null alarm becomes an empty cell, which OptionalDouble reads back as null.
    /// </summary>
    private static string Number(double? value) => value?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty;
    private static string? Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
    /// <summary>
    /// An empty value succeeds as null. Text that does not parse, or NaN or infinity, fails.
    /// </summary>
    private static bool OptionalDouble(string value, out double? result)
    {
        if (string.IsNullOrWhiteSpace(value)) { result = null; return true; }
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed))
        {
            result = parsed;
            return true;
        }

        result = null;
        return false;
    }
    /// <summary>
    /// An empty value succeeds with the fallback. Otherwise only a finite invariant-culture number
    /// succeeds.
    /// </summary>
    private static bool Double(string value, double fallback, out double result)
    {
        if (string.IsNullOrWhiteSpace(value)) { result = fallback; return true; }
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && double.IsFinite(result);
    }
    private static bool Boolean(string value, bool fallback, out bool result)
    {
        if (string.IsNullOrWhiteSpace(value)) { result = fallback; return true; }
        // bool.TryParse accepts only true/false in any case, so values like 1 or yes reject the
        // row.
        return bool.TryParse(value, out result);
    }
}
