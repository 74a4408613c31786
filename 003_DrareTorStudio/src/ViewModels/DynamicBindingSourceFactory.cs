/*
 * Builds the single list of sources a dynamic binding can read. The device tags passed in come
 * first. Each HMI variable then gets a new writable simulator TagDefinition, and each system
 * variable of the catalog is appended after that. The HMI wrappers are remembered in a weak table
 * keyed by the wrapper instance, so Classify recognises them by identity. System variables are
 * recognised by reserved id, and anything else counts as a device tag. Group and provider captions
 * come from localization keys built from the kind.
 */
using System.Runtime.CompilerServices;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// The sources a dynamic binding may read, as one tag list: the project's device tags, the HMI (local) variables
/// and the runtime's system variables. <see cref="Classify"/> tells them apart again.
/// </summary>
internal static class DynamicBindingSourceFactory
{
    /// <summary>
    /// ConditionalWeakTable compares keys by reference and lets an entry go once its wrapper is
    /// unreachable. A TagDefinition with the same id but a different instance is not classified as
    /// local.
    /// </summary>
    private static readonly ConditionalWeakTable<TagDefinition, object> LocalVariables = new();

    public static IReadOnlyList<TagDefinition> Create(IEnumerable<TagDefinition> tags, IEnumerable<HmiVariableDefinition> hmiVariables)
    {
        var sources = tags.ToList();
        foreach (var variable in hmiVariables)
        {
            // Boolean, Integer and Double map to the same tag type; every other HMI variable type
            // falls back to String.
            var source = new TagDefinition(variable.Id, variable.DataType switch
            {
                HmiVariableType.Boolean => TagDataType.Boolean,
                HmiVariableType.Integer => TagDataType.Integer,
                HmiVariableType.Double => TagDataType.Double,
                _ => TagDataType.String
            })
            {
                Name = variable.Name,
                Description = variable.Description,
                Protocol = TagProtocol.Simulator,
                Writable = true
            };
            // Only the presence of the key is read back by Classify; the stored variable is not
            // used there.
            LocalVariables.AddOrUpdate(source, variable);
            sources.Add(source);
        }
        foreach (var variable in SystemVariableCatalog.All)
        {
            sources.Add(new TagDefinition(variable.Id, variable.DataType)
            {
                Name = variable.Name,
                Description = variable.Description,
                Protocol = TagProtocol.Simulator,
                Writable = variable.Writable
            });
        }
        return sources;
    }

    /// <summary>
    /// The local check runs first, so a wrapper whose id is also reserved is still reported as
    /// LocalVariable.
    /// </summary>
    public static DynamicBindingSourceKind Classify(TagDefinition tag) =>
        LocalVariables.TryGetValue(tag, out _) ? DynamicBindingSourceKind.LocalVariable
        : SystemVariableCatalog.IsReservedId(tag.Id) ? DynamicBindingSourceKind.SystemVariable
        : DynamicBindingSourceKind.DeviceTag;

    /// <summary>
    /// The key is the prefix plus the enum name, for example "DynamicBindingGroupDeviceTag".
    /// </summary>
    public static string GroupName(DynamicBindingSourceKind kind) => LocalizationService.Get("DynamicBindingGroup" + kind);

    public static string ProviderName(DynamicBindingSourceKind kind) => LocalizationService.Get("DynamicBindingProvider" + kind);
}
