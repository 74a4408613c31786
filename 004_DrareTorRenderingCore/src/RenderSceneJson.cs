/*
 * Turns a render scene into camel-case JSON that leaves out null properties, either on its own or
 * wrapped with a type tag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrareTor.Rendering.Core;

public static class RenderSceneJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(RenderScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        return JsonSerializer.Serialize(scene, Options);
    }

    public static string SerializeMessage(string type, RenderScene scene)
    {
        // The anonymous object gives JSON shaped like {"type":...,"scene":...}, and with no null
        // check a null type or scene is simply omitted.
        return JsonSerializer.Serialize(new { type, scene }, Options);
    }
}
