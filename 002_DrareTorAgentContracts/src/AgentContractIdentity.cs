using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DrareTor.Agent.Contracts;

/// <summary>
/// Identifies which DrareTor tool surface an agent connected to.
///
/// <para>
/// Internally this is a tool count plus a fingerprint, but every
/// user-visible copy is just <see cref="Describe"/> - e.g.
/// <c>"55 tools / a1b2c3d4e5f60718"</c>. A count alone keeps missing:
/// tools can be renamed, reordered or have their schemas changed without
/// the count moving, and an agent reading tools from a build that disagrees
/// with the runtime will mis-plan write sequences.
/// </para>
/// </summary>
public sealed record AgentContractIdentity(int ToolCount, string Fingerprint)
{
    /// <summary>Contract identity of the tools this build of the contracts library defines.</summary>
    public static AgentContractIdentity Current { get; } = Of(AgentToolCatalog.Build());

    public static AgentContractIdentity Of(IEnumerable<ProjectAgentTool> tools)
    {
        ArgumentNullException.ThrowIfNull(tools);

        var ordered = tools.OrderBy(tool => tool.Name, StringComparer.Ordinal).ToArray();
        var builder = new StringBuilder();

        foreach (var tool in ordered)
        {
            builder
                .Append(tool.Name).Append('\u001F')
                .Append(tool.Category).Append('\u001F')
                .Append(tool.RequiresChangeSet ? '1' : '0').Append('\u001F')
                .Append(Canonicalize(tool.InputSchema)).Append('\u001E');
        }

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
        return new AgentContractIdentity(ordered.Length, hash[..16]);
    }

    /// <summary>Parses the two values a connector exposes in metadata.</summary>
    public static AgentContractIdentity? Parse(string? toolCount, string? fingerprint)
    {
        if (!int.TryParse(toolCount, out var count) || string.IsNullOrWhiteSpace(fingerprint))
        {
            return null;
        }

        return new AgentContractIdentity(count, fingerprint.Trim().ToUpperInvariant());
    }

    public string Describe() => $"{ToolCount} tools / {Fingerprint}";

    /// <summary>
    /// Exact-match comparison. The fingerprint covers names, categories,
    /// schemas and write classification, so this must be equality, not an
    /// ordering.
    /// </summary>
    public bool Matches(AgentContractIdentity? other) =>
        other is not null &&
        other.ToolCount == ToolCount &&
        string.Equals(other.Fingerprint, Fingerprint, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Serializes a schema element with object keys in ordinal order, so two
    /// builds describing the same tool never fingerprint differently because
    /// their keys were written in a different order. Array order is semantic
    /// and is left alone.
    /// </summary>
    private static string Canonicalize(JsonElement element)
    {
        var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = false }))
        {
            Write(writer, element);
        }

        return Encoding.UTF8.GetString(output.ToArray());
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    Write(writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}
