// Part of the stand-in for the OPC Foundation .NET client API: how the stand-in client and server carry typed node
// values in their plain JSON-lines protocol (the built-in OPC UA types the stand-in holds).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Opc.Ua;

public static class WireValue
{
    public static readonly string[] Types = ["Boolean", "Int16", "UInt16", "Int32", "UInt32", "Int64", "Float", "Double", "String"];

    public static JsonNode? Encode(object? value) => value is null ? null : JsonValue.Create(JsonSerializer.SerializeToElement(value));

    /// <summary>Converts a JSON value, or text, to the CLR value of an OPC UA built-in type; false when it does not fit.</summary>
    public static bool TryConvert(object? input, string type, out object? value)
    {
        value = null;
        if (input is JsonElement element)
        {
            input = element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => element.GetDouble(),
                JsonValueKind.String => element.GetString(),
                _ => null,
            };
        }

        if (input is null)
        {
            return false;
        }

        try
        {
            if (type == "String")
            {
                value = input is string text ? text : Convert.ToString(input, CultureInfo.InvariantCulture);
                return true;
            }

            if (type == "Boolean")
            {
                value = input is string text ? bool.Parse(text) : input is bool flag ? flag : throw new FormatException();
                return true;
            }

            var number = input is string numberText
                ? double.Parse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture)
                : input is bool ? throw new FormatException() : Convert.ToDouble(input, CultureInfo.InvariantCulture);
            if (type is not ("Float" or "Double") && number != Math.Floor(number))
            {
                return false;
            }

            value = type switch
            {
                "Int16" => checked((short)number),
                "UInt16" => checked((ushort)number),
                "Int32" => checked((int)number),
                "UInt32" => checked((uint)number),
                "Int64" => checked((long)number),
                "Float" => (float)number,
                "Double" => number,
                _ => throw new FormatException(),
            };
            return true;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException)
        {
            value = null;
            return false;
        }
    }
}
