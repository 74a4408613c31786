/*
 * Editable property fields keep their current value beside the value they started with, and a
 * static helper sorts a flat list of them into labelled groups. Fields that name sources (project
 * tags, preserved tag sources, binding or command keys) go into one "sources" group. The rest are
 * keyed by whether they are component-specific and by category key. Groups are ordered by a fixed
 * rank and then by category, and within a group a Binding field comes first.
 */
using System.Windows;
using System.Windows.Media;
using DrareTor.ProjectModel;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

internal sealed class ObjectPropertyField : ObservableObject
{
    private string _value;

    public ObjectPropertyField(
        string key,
        string label,
        string category,
        string value,
        IReadOnlyList<string> options)
    {
        _value = value;
        InitialValue = value;
        Key = key;
        Label = label;
        Category = category;
        Options = options;
        // The category key starts equal to the display category and can be overridden through
        // init, since grouping reads CategoryKey while labels and tie-breaking read Category.
        CategoryKey = category;
    }

    internal string InitialValue { get; }

    public string Key { get; }

    public string Label { get; }

    public string Category { get; }

    public IReadOnlyList<string> Options { get; }

    internal string CategoryKey { get; init; }

    internal bool IsComponentSpecific { get; init; }

    internal bool IsColor { get; init; }

    internal bool IsTagReference { get; init; }

    internal bool RequiresWritableTag { get; init; }

    internal string DynamicBindingTarget { get; init; }

    internal LibraryParameterContract Parameter { get; init; }

    /// <summary>
    /// A plain string comparison, so typing a value back to what it started as clears the modified
    /// state.
    /// </summary>
    public bool IsModified => Value != InitialValue;

    public string Value
    {
        get => _value;
        set
        {
            // IsModified is raised only when SetProperty reports a change, keeping it in step with
            // Value.
            if (SetProperty(ref _value, value))
            {
                OnPropertyChanged(nameof(IsModified));
            }
        }
    }
}

internal sealed record ObjectPropertyGroup(
    string Key,
    string Label,
    bool Primary,
    IReadOnlyList<ObjectPropertyField> Fields);

internal static class ObjectPropertyGroups
{
    /// <summary>
    /// For example, a common field with CategoryKey "Text" gets key "common:Appearance", rank 12
    /// and the EngineeringDisplay label. A specific field with "States" gets "specific:States" and
    /// rank 2. Primary is true for every group except "common:" ones.
    /// </summary>
    internal static IReadOnlyList<ObjectPropertyGroup> Create(
        IReadOnlyList<ObjectPropertyField> fields) =>
    [.. fields.GroupBy(field => Source(field)
            ? "sources"
            : (field.IsComponentSpecific ? "specific:" : "common:") +
              (field.IsComponentSpecific
                  ? field.CategoryKey
                  : field.CategoryKey switch
                  {
                      "Transform" => "Layout",
                      "BorderLine" or "Text" => "Appearance",
                      _ => field.CategoryKey
                  }))
        .OrderBy(group => Rank(group.Key))
        .ThenBy(group => group.First().Category, StringComparer.CurrentCulture)
        .Select(
            group => new ObjectPropertyGroup(
                group.Key,
                group.Key == "sources"
                    ? LocalizationService.Get("ObjectSourcesGroup")
                    : group.Key.StartsWith("specific:", StringComparison.Ordinal)
                        ? LocalizationService.Get("ObjectSpecificGroupFormat", group.First().Category)
                        : group.Key switch
                        {
                            "common:General" => LocalizationService.Get("EngineeringGeneral"),
                            "common:Layout" => LocalizationService.Get("EngineeringGeometry"),
                            "common:Appearance" => LocalizationService.Get("EngineeringDisplay"),
                            "common:Relations" => LocalizationService.Get("ObjectSourcesGroup"),
                            _ => group.First().Category,
                        },
                !group.Key.StartsWith("common:", StringComparison.Ordinal),
                
                [.. group.OrderBy(field => field.Key == "Binding" ? 0 : 1)]))];

    /// <summary>
    /// Key matching here is exact and case-sensitive.
    /// </summary>
    private static bool Source(ObjectPropertyField field)
    {
        bool v = ObjectEditSession.IsProjectTagField(field)
            || ObjectEditSession.IsPreservedTagSource(field)
            || field.Key is "Binding"
                or "LowerBinding"
                or "UpperBinding"
                or "Command"
                or "LowerCommand"
                or "UpperCommand";
        return v;
    }

    /// <summary>
    /// Unlisted specific categories share rank 3 and unlisted common ones share 16, so ties among
    /// them fall back to culture-ordered category names.
    /// </summary>
    private static int Rank(string key) => key switch
    {
        "sources" => 0,
        "specific:Parameters" => 1,
        "specific:States" => 2,
        _ when key.StartsWith("specific:", StringComparison.Ordinal) => 3,
        "common:General" => 10,
        "common:Layout" => 11,
        "common:Appearance" => 12,
        "common:Relations" => 13,
        _ => 16
    };
}
