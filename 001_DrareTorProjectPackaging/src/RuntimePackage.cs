using System.Text.Json;
using System.Text.Json.Serialization;
using DrareTor.Rendering.Core;

namespace DrareTor.ProjectPackaging;

/// <summary>A runtime package read into memory: its manifest, every entry, and the parsed scenes, tags and HMI variables.</summary>
public sealed class RuntimePackage
{
    /// <summary>The JSON shape of every document in a package (camelCase, enums as numbers, nulls left out).</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public RuntimePackage(
        RuntimePackageManifest manifest,
        IReadOnlyDictionary<string, byte[]> files,
        IReadOnlyDictionary<string, RenderScene> screens,
        IReadOnlyDictionary<string, RenderScene> faceplates,
        IReadOnlyList<RuntimeTagDescriptor> tags,
        IReadOnlyList<RuntimeHmiVariableDescriptor> hmiVariables)
    {
        Manifest = manifest;
        Files = files;
        Screens = screens;
        Faceplates = faceplates;
        Tags = tags;
        HmiVariables = hmiVariables;
    }

    public RuntimePackageManifest Manifest { get; }

    /// <summary>Every entry but the manifest, keyed by its path in the package.</summary>
    public IReadOnlyDictionary<string, byte[]> Files { get; }

    /// <summary>Screen scenes keyed by screen id.</summary>
    public IReadOnlyDictionary<string, RenderScene> Screens { get; }

    /// <summary>Faceplate scenes keyed by faceplate (or generated faceplate instance) id.</summary>
    public IReadOnlyDictionary<string, RenderScene> Faceplates { get; }

    public IReadOnlyList<RuntimeTagDescriptor> Tags { get; }

    public IReadOnlyList<RuntimeHmiVariableDescriptor> HmiVariables { get; }
}
