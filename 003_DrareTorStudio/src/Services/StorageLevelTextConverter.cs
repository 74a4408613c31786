/*
 * Converts a JSON storage level to a string. Integers 0 to 2 map to their level names, while any
 * other 32-bit integer becomes its decimal text, so 7 gives "7". Strings pass through and null
 * stays null. Numbers that do not fit an Int32, and all other tokens, raise JsonException. Writing
 * always emits the value as a JSON string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrareTor.Studio.Services;

/// <summary>Reads a storage level written as text or as its number (0 Healthy, 1 Warning, 2 Critical).</summary>
public sealed class StorageLevelTextConverter : JsonConverter<string>
{
    private static readonly string[] Levels = ["Healthy", "Warning", "Critical"];

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.Number when reader.TryGetInt32(out var level) => level >= 0 && level < Levels.Length ? Levels[level] : level.ToString(),
        JsonTokenType.String => reader.GetString(),
        JsonTokenType.Null => null,
        _ => throw new JsonException("A storage level must be text or a number.")
    };

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
}
