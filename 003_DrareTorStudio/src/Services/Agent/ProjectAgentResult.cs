/*
 * Shared JSON settings and the result envelope for agent tool calls: success carries serialized
 * data, failure carries a category, message and diagnostics, and an image may ride alongside.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrareTor.Studio.Services.Agent;

public static class AgentJson
{
    /// <summary>
    /// Web defaults give camelCase names; null members, such as Error on success, are omitted.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };
}

public sealed record ProjectAgentToolResult(bool Success, JsonElement? Data, string? Error, string? ErrorCategory,
    IReadOnlyList<ProjectAgentDiagnostic> Diagnostics)
{
    public static ProjectAgentToolResult Ok(JsonElement data) => new(true, data, null, null, []);

    public static ProjectAgentToolResult Ok(object data) => new(true, JsonSerializer.SerializeToElement(data, AgentJson.Options), null, null, []);

    public static ProjectAgentToolResult Fail(string category, string error, IReadOnlyList<ProjectAgentDiagnostic>? diagnostics = null) =>
        new(false, null, error, category, diagnostics ?? []);

    /// <summary>
    /// Kept out of JSON so image bytes never enter serialized output; WithImage returns a copy
    /// carrying it.
    /// </summary>
    [JsonIgnore]
    public ProjectAgentImage? Image { get; init; }

    public ProjectAgentToolResult WithImage(string mimeType, byte[] content) => this with { Image = new ProjectAgentImage(mimeType, content) };
}

public sealed record ProjectAgentImage(string MimeType, byte[] Content);
