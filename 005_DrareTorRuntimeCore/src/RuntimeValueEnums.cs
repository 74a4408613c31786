/*
 * Enums classifying a runtime value's kind, quality and origin; kind and quality serialize to JSON
 * as member names.
 */
using System.Text.Json.Serialization;

namespace DrareTor.Runtime.Core;

[JsonConverter(typeof(JsonStringEnumConverter<RuntimeValueKind>))]
public enum RuntimeValueKind
{
    DeviceTag = 0,
    LocalVariable = 1,
    SystemVariable = 2,
}

[JsonConverter(typeof(JsonStringEnumConverter<TagQuality>))]
public enum TagQuality
{
    Unknown,
    Good,
    Uncertain,
    Bad,
}

/// <summary>
/// Without a converter attribute, System.Text.Json writes this as a number by default.
/// </summary>
public enum TagValueOrigin
{
    Initial,
    Source,
    Command,
    Forced,
}
