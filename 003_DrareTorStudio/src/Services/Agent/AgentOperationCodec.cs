/*
 * Lets agent change sets carry screen, component and faceplate definitions as MetaML text inside
 * JSON, and process connections as a flat record. Options copies AgentJson.Options and adds four
 * converters, so any type serialized with Options, such as the stored review records, picks them
 * up. Each converter's Read and Write hand their inner JSON work to the plain AgentJson.Options,
 * so a nested call never re-enters the same converter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

using DrareTor.MetaML;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

internal static class AgentOperationCodec
{
    /// <summary>
    /// Built once on type load and shared by every caller. JsonSerializerOptions becomes read-only
    /// after first use, so all converters must be added inside CreateOptions.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // The copy constructor leaves AgentJson.Options itself without these converters. The
        // converters' fallbacks rely on that.
        var options = new JsonSerializerOptions(AgentJson.Options);
        options.Converters.Add(new ScreenConverter());
        options.Converters.Add(new ComponentConverter());
        options.Converters.Add(new FaceplateConverter());
        options.Converters.Add(new ConnectionConverter());
        return options;
    }

    private sealed class ScreenConverter : JsonConverter<ScreenDefinition>
    {
        public override ScreenDefinition Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // Read accepts two shapes: a JSON string is MetaML text, and any other token, such as
            // an object, is read field by field with AgentJson.Options. Passing options here
            // instead would call this converter again without end.
            if (reader.TokenType != JsonTokenType.String)
                return JsonSerializer.Deserialize<ScreenDefinition>(ref reader, AgentJson.Options);

            // A failed parse becomes a JsonException, so callers that catch JSON errors treat a
            // bad MetaML string like malformed JSON.
            var parsed = new ScreenMetaMlSerializer().Parse(reader.GetString());
            if (!parsed.IsSuccess)
                throw new JsonException("Invalid screen payload in agent review.");
            return parsed.Value;
        }

        public override void Write(Utf8JsonWriter writer, ScreenDefinition value, JsonSerializerOptions options)
        {
            // Writing always emits the MetaML string form, so a value first read from an object
            // comes back out as a string.
            writer.WriteStringValue(new ScreenMetaMlSerializer().Serialize(value));
        }
    }

    private sealed class ComponentConverter : JsonConverter<ComponentDefinition>
    {
        public override ComponentDefinition Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                return JsonSerializer.Deserialize<ComponentDefinition>(ref reader, AgentJson.Options);

            var parsed = new ComponentMetaMlSerializer().Parse(reader.GetString());
            if (!parsed.IsSuccess)
                throw new JsonException("Invalid component payload in agent review.");
            return parsed.Value;
        }

        public override void Write(Utf8JsonWriter writer, ComponentDefinition value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(new ComponentMetaMlSerializer().Serialize(value));
        }
    }

    private sealed class FaceplateConverter : JsonConverter<FaceplateDefinition>
    {
        public override FaceplateDefinition Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                return JsonSerializer.Deserialize<FaceplateDefinition>(ref reader, AgentJson.Options);

            var parsed = new ComponentMetaMlSerializer().Parse(reader.GetString());
            // Faceplates are parsed by the component serializer. The text is rejected if parsing
            // fails, and also if it parses to a definition that is not a FaceplateDefinition.
            if (!parsed.IsSuccess || parsed.Value is not FaceplateDefinition faceplate)
                throw new JsonException("Invalid faceplate payload in agent review.");
            return faceplate;
        }

        public override void Write(Utf8JsonWriter writer, FaceplateDefinition value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(new ComponentMetaMlSerializer().Serialize(value));
        }
    }

    /// <summary>
    /// Flat wire shape for a connection, with endpoints as port references and waypoints as a plain
    /// list. The converter below maps it to and from ProcessConnectionDefinition.
    /// </summary>
    private sealed record ConnectionPayload(
        string Id,
        ProcessPortReference From,
        ProcessPortReference To,
        ProcessRouteMode RouteMode,
        List<ProcessWaypoint> ManualWaypoints,
        double Thickness,
        string State,
        string Medium,
        bool ShowFlow,
        string FlowDirection);

    private sealed class ConnectionConverter : JsonConverter<ProcessConnectionDefinition>
    {
        public override ProcessConnectionDefinition Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // A JSON null literal deserializes to null and is turned into an error here rather
            // than returned.
            var payload = JsonSerializer.Deserialize<ConnectionPayload>(ref reader, AgentJson.Options)
                ?? throw new JsonException("Missing process connection payload.");
            if (payload.From is null || payload.To is null)
                throw new JsonException("Missing process connection endpoints.");

            var connection = new ProcessConnectionDefinition(
                payload.Id,
                payload.From.NodeId,
                payload.From.PortId,
                payload.To.NodeId,
                payload.To.PortId)
            {
                RouteMode = payload.RouteMode,
                Thickness = payload.Thickness,
                State = payload.State,
                Medium = payload.Medium,
                ShowFlow = payload.ShowFlow,
                FlowDirection = payload.FlowDirection
            };
            // Missing or null waypoints in the payload yield none. Otherwise they are appended in
            // order to the connection's own collection.
            foreach (var waypoint in payload.ManualWaypoints ?? new List<ProcessWaypoint>())
                connection.ManualWaypoints.Add(waypoint);
            return connection;
        }

        public override void Write(Utf8JsonWriter writer, ProcessConnectionDefinition value, JsonSerializerOptions options)
        {
            // The spread copies the waypoints into a new list before serializing.
            // AgentJson.Options makes the payload be written as an ordinary object rather than
            // through this converter.
            JsonSerializer.Serialize(
                writer,
                new ConnectionPayload(
                    value.Id,
                    value.From,
                    value.To,
                    value.RouteMode,
                    [.. value.ManualWaypoints],
                    value.Thickness,
                    value.State,
                    value.Medium,
                    value.ShowFlow,
                    value.FlowDirection),
                AgentJson.Options);
        }
    }
}
