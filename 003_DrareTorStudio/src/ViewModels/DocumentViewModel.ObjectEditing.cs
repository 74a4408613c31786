/*
 * Edits a node of the screen only when the caller's view is current. The caller passes the render
 * version, history source and XML text it read, and the edit is refused as stale when any of them
 * has moved on. The screen is reparsed from that source and the changes are written to the copy.
 * Commit swaps the copy in and records one undo step, but only if its serialized text differs.
 * Component parameters share the key space of ordinary properties, marked by two prefixes. Check
 * judges each binding source against project tags, HMI variables and system variables.
 */
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// The object-level edits of a document used by the inspector, the object-properties windows and the binding
/// assistant. Each edit is checked against the model state its caller read (render version, model source, XML
/// text), applied to a copy of the screen and committed as one undo step only when every change is valid.
/// </summary>
public sealed partial class DocumentViewModel
{
    /// <summary>
    /// Keys with these prefixes address a component parameter's value or its source binding;
    /// ParameterName strips the prefix to get the parameter name.
    /// </summary>
    private const string ParameterKeyPrefix = "ComponentParameter:";
    private const string ParameterBindingKeyPrefix = "ComponentParameterBinding:";

    partial void OnInspectedStateChanged() => OnPropertyChanged(nameof(InspectorProperties));

    /// <summary>The inspector rows of the selected node (empty without a selection).</summary>
    public IReadOnlyList<InspectorPropertyViewModel> InspectorProperties
    {
        get
        {
            // Rows are rebuilt on each read; with no selection, or a selected id no longer on the
            // screen, the list is empty.
            if (_selectedNodeId is null || _screen.FindNode(_selectedNodeId) is not { } node) return [];
            var nodeId = node.Id;
            (bool, string) Apply(string key, string value) =>
                TryApplyObjectProperties(nodeId, RenderVersion, CaptureProjectHistorySource(), MetaMlText,
                    new Dictionary<string, string> { [key] = value }, (_, _) => true, out var error)
                    ? (true, string.Empty)
                    : (false, error);

            // Rows come from the properties of this node, minus the legacy dynamic-binding ones.
            // Each row writes through Apply, which reads version, source and XML at the time of
            // the call, and its reference check accepts any value.
            var rows = NodePropertyCatalog.Common([node])
                .Where(descriptor => !NodePropertyCatalog.IsLegacyDynamicBinding(descriptor.PropertyName))
                .Select(descriptor => new InspectorPropertyViewModel(
                    descriptor.Key,
                    NodePropertyCatalog.PropertyName(descriptor.PropertyName),
                    NodePropertyCatalog.CategoryName(descriptor.Category),
                    descriptor.Read(node),
                    descriptor.Options(node),
                    Apply))
                .ToList();
            // A component instance also gets a value row per parameter, showing the override or
            // else the default. Bindable parameters get an extra source row, empty when unbound.
            if (node is ComponentInstanceNode instance && Components.TryGetValue(instance.DefinitionId, out var definition))
            {
                foreach (var parameter in definition.Parameters)
                {
                    rows.Add(new InspectorPropertyViewModel(ParameterKeyPrefix + parameter.Name,
                        string.IsNullOrWhiteSpace(parameter.DisplayName) ? parameter.Name : parameter.DisplayName,
                        LocalizationService.Get("ComponentEditorParameters"),
                        instance.Overrides.TryGetValue(parameter.Name, out var value) ? value : parameter.DefaultValue,
                        [], Apply));
                    if (!ComponentParameterSemantics.IsBindable(parameter)) continue;
                    rows.Add(new InspectorPropertyViewModel(ParameterBindingKeyPrefix + parameter.Name,
                        LocalizationService.Get("ComponentParameterSourceFormat", parameter.Name),
                        NodePropertyCatalog.CategoryName("Relations"),
                        instance.ParameterBindings.TryGetValue(parameter.Name, out var binding) ? binding : string.Empty,
                        [], Apply));
                }
            }
            return rows;
        }
    }

    /// <summary>True for a source that is not a tag, HMI variable or system variable of the project (an expression, a foreign id).</summary>
    public bool IsNonProjectSource(string? source) =>
        !string.IsNullOrWhiteSpace(source) && !IsProjectSource(source);

    internal bool TryApplyObjectProperties(
        string nodeId,
        long revision,
        string source,
        string xmlSource,
        IReadOnlyDictionary<string, string> changes,
        Func<ComponentParameterType, string, bool> referenceExists,
        out string error)
    {
        if (!TryBeginObjectEdit(nodeId, revision, source, xmlSource, out var screen, out var node, out error)) return false;
        // Changes are written one by one to the copy. The first failure returns with its error and
        // the copy is discarded, so a partial batch never reaches the document.
        foreach (var (key, value) in changes)
        {
            if (!TryWriteProperty(node, key, value ?? string.Empty, referenceExists, out error)) return false;
        }
        Commit(screen, source, $"Edit {nodeId}");
        return true;
    }

    internal bool CanSetParameterSource(string nodeId, string key, string tagId, out string error)
    {
        // A preview that is not an error passes, and the error text is empty in that case.
        var issue = PreviewBindingChange(nodeId, key, tagId);
        error = issue.IsError ? issue.Message : string.Empty;
        return !issue.IsError;
    }

    /// <summary>What binding <paramref name="source"/> to the parameter behind <paramref name="key"/> would give.</summary>
    internal BindingIssue PreviewBindingChange(string nodeId, string key, string source)
    {
        var name = ParameterName(key);
        if (_screen.FindNode(nodeId) is not ComponentInstanceNode instance
            || !Components.TryGetValue(instance.DefinitionId, out var definition)
            || ComponentParameterSemantics.Find(definition, name) is not { } parameter)
        {
            return new BindingIssue(name, source, BindingIssueCode.Unavailable, LocalizationService.Get("ObjectWindowMissing"), true);
        }
        // Clearing a source is an error only for a required parameter that has no override value
        // to fall back on.
        if (string.IsNullOrEmpty(source))
        {
            return parameter.IsRequired && !instance.Overrides.ContainsKey(parameter.Name)
                ? new BindingIssue(name, source, BindingIssueCode.Required, LocalizationService.Get("BindingRequiredFormat", name), true)
                : new BindingIssue(name, source, BindingIssueCode.Compatible, LocalizationService.Get("BindingCleared"), false);
        }
        // The preview's callback recognizes nothing beyond the project, so an id outside it is
        // reported as a missing tag.
        return Check(parameter, source, _ => false);
    }

    internal IReadOnlyList<BindingIssue> DiagnoseInstanceBindings(string nodeId, Func<string, bool> hmiVariableExists) =>
        _screen.FindNode(nodeId) is ComponentInstanceNode instance ? DiagnoseInstanceBindings(instance, hmiVariableExists) : [];

    /// <summary>The binding comments of every parameter of a component instance.</summary>
    internal IReadOnlyList<BindingIssue> DiagnoseInstanceBindings(ComponentInstanceNode instance, Func<string, bool> hmiVariableExists)
    {
        if (!Components.TryGetValue(instance.DefinitionId, out var definition))
        {
            return [new BindingIssue(instance.DefinitionId, string.Empty, BindingIssueCode.Unavailable,
                LocalizationService.Get("BindingSourceNotFoundFormat", instance.DefinitionId), true)];
        }
        var issues = new List<BindingIssue>();
        foreach (var parameter in definition.Parameters)
        {
            // A blank binding counts as unbound. An unbound required parameter is an error unless
            // it has an override value.
            if (instance.ParameterBindings.TryGetValue(parameter.Name, out var source) && !string.IsNullOrWhiteSpace(source))
            {
                issues.Add(Check(parameter, source, hmiVariableExists));
            }
            else if (parameter.IsRequired && !instance.Overrides.ContainsKey(parameter.Name))
            {
                issues.Add(new BindingIssue(parameter.Name, string.Empty, BindingIssueCode.Required,
                    LocalizationService.Get("BindingRequiredFormat", parameter.Name), true));
            }
        }
        return issues;
    }

    internal PropertyBindingDefinition? GetObjectPropertyBinding(string nodeId, string target) =>
        _screen.FindNode(nodeId)?.PropertyBindings.FirstOrDefault(binding => binding.TargetProperty == target);

    internal bool TryApplyObjectPropertyBinding(
        string nodeId,
        long revision,
        string source,
        string xmlSource,
        string target,
        PropertyBindingDefinition? definition,
        IReadOnlyList<TagDefinition> sources,
        out string error)
    {
        if (!TryBeginObjectEdit(nodeId, revision, source, xmlSource, out var screen, out var node, out error)) return false;
        if (!PropertyBindingSemantics.IsSupportedTarget(target))
        {
            error = LocalizationService.Get("ObjectWindowSourceType");
            return false;
        }
        // A new binding must name a tag in the given list; a null definition only removes the
        // binding.
        if (definition is not null && sources.All(tag => tag.Id != definition.SourceTagId))
        {
            error = LocalizationService.Get("BindingSourceNotFoundFormat", definition.SourceTagId);
            return false;
        }
        // Existing bindings on the target are removed first, enumerating a copy so the list can
        // change, which leaves at most one binding per target.
        foreach (var existing in node.PropertyBindings.Where(binding => binding.TargetProperty == target).ToArray())
        {
            node.PropertyBindings.Remove(existing);
        }
        if (definition is not null)
        {
            // The caller's definition object is given this target and added as is.
            definition.TargetProperty = target;
            node.PropertyBindings.Add(definition);
        }
        Commit(screen, source, $"Bind {nodeId}.{target}");
        return true;
    }

    internal bool TryApplyObjectCommandMapping(
        string nodeId,
        long revision,
        string source,
        string xmlSource,
        string command,
        ComponentCommandMappingDefinition mapping,
        MetaProject project,
        out string error)
    {
        if (!TryBeginObjectEdit(nodeId, revision, source, xmlSource, out var screen, out var node, out error)) return false;
        // The definition is looked up among components first, then faceplates. It must declare the
        // command; otherwise the edit fails as missing.
        if (node is not ComponentInstanceNode instance
            || (project.FindComponent(instance.DefinitionId) ?? (ComponentDefinition?)project.FindFaceplate(instance.DefinitionId)) is not { } definition
            || definition.Commands.All(item => item.Name != command))
        {
            error = LocalizationService.Get("ObjectWindowMissing");
            return false;
        }
        // The indexer adds the mapping for a new command or replaces an existing one.
        instance.CommandMappings[command] = mapping;
        Commit(screen, source, $"Map {nodeId}.{command}");
        return true;
    }

    /// <summary>Checks the caller's view of the model and parses a copy of the screen to apply the edit to.</summary>
    private bool TryBeginObjectEdit(string nodeId, long revision, string source, string xmlSource,
        out ScreenDefinition screen, out SceneNode node, out string error)
    {
        screen = null!;
        node = null!;
        error = LocalizationService.Get("ObjectWindowStale");
        // All four must match the current state. For example, if RenderVersion moved from 7 to 8
        // after the window read it, the edit is refused as stale and nothing is parsed.
        if (!CanModifyAcceptedModel || revision != RenderVersion || source != CaptureProjectHistorySource() || xmlSource != MetaMlText)
        {
            return false;
        }
        // The caller's source is parsed into a private copy, so the writes below do not reach the
        // live screen until Commit.
        if (_serializer.Parse(source).Value is not { } copy || copy.FindNode(nodeId) is not { } target)
        {
            error = LocalizationService.Get("ObjectWindowMissing");
            return false;
        }
        screen = copy;
        node = target;
        error = string.Empty;
        return true;
    }

    private void Commit(ScreenDefinition screen, string before, string description)
    {
        var after = _serializer.Serialize(screen);
        // An edit that serializes to the same text commits nothing and records no undo step, while
        // the caller still returns true.
        if (after == before) return;
        Replace(screen);
        Accept(after);
        Record(description, before, after);
    }

    private bool TryWriteProperty(SceneNode node, string key, string value, Func<ComponentParameterType, string, bool> referenceExists, out string error)
    {
        error = string.Empty;
        // Either prefix routes the key to a component parameter, which must exist in the
        // instance's definition.
        if (key.StartsWith(ParameterBindingKeyPrefix, StringComparison.Ordinal) || key.StartsWith(ParameterKeyPrefix, StringComparison.Ordinal))
        {
            var name = ParameterName(key);
            if (node is not ComponentInstanceNode instance
                || !Components.TryGetValue(instance.DefinitionId, out var definition)
                || ComponentParameterSemantics.Find(definition, name) is not { } parameter)
            {
                error = LocalizationService.Get("ObjectWindowMissing");
                return false;
            }
            if (key.StartsWith(ParameterBindingKeyPrefix, StringComparison.Ordinal))
            {
                // An empty source removes the binding; no check is made.
                if (value.Length == 0)
                {
                    instance.ParameterBindings.Remove(name);
                    return true;
                }
                // Project sources are accepted directly; any other id is accepted only if the
                // caller's callback knows it as a tag reference.
                var issue = Check(parameter, value, id => referenceExists(ComponentParameterType.Tag, id));
                if (issue.IsError)
                {
                    error = issue.Message;
                    return false;
                }
                instance.ParameterBindings[name] = value;
                return true;
            }
            // Tag, screen and faceplate values must name an existing reference; an empty value is
            // accepted.
            if (parameter.ValueType is ComponentParameterType.Tag or ComponentParameterType.Screen or ComponentParameterType.Faceplate
                && value.Length > 0 && !referenceExists(parameter.ValueType, value))
            {
                error = LocalizationService.Get("BindingSourceNotFoundFormat", value);
                return false;
            }
            // A value equal to the default removes the override, so the instance falls back to the
            // definition. For example, a default of "10" and a value of "10" removes the key.
            if (value == parameter.DefaultValue) instance.Overrides.Remove(name);
            else instance.Overrides[name] = value;
            return true;
        }

        // Any other key must match a property of the node. Write failures of the listed types
        // become an invalid-value message.
        if (NodePropertyCatalog.Common([node]).FirstOrDefault(descriptor => descriptor.Key == key) is not { } property)
        {
            error = LocalizationService.Get("ObjectWindowUnknownPropertyFormat", key);
            return false;
        }
        try
        {
            property.Write(node, value);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException or NotSupportedException)
        {
            error = LocalizationService.Get("ObjectWindowInvalidValueFormat", key, value);
            return false;
        }
    }

    private BindingIssue Check(ComponentParameterDefinition parameter, string source, Func<string, bool> otherSourceExists)
    {
        var project = _project();
        // A project tag is judged by writability and data type. Any other id is compatible if it
        // is a project source or the callback knows it; otherwise it is a missing tag.
        var tag = project.Tags.FirstOrDefault(item => item.Id == source);
        if (tag is null)
        {
            return IsProjectSource(source) || otherSourceExists(source)
                ? new BindingIssue(parameter.Name, source, BindingIssueCode.Compatible, LocalizationService.Get("BindingCompatible"), false)
                : new BindingIssue(parameter.Name, source, BindingIssueCode.MissingTag, LocalizationService.Get("BindingSourceNotFoundFormat", source), true);
        }
        // Any direction other than Input requires a writable tag.
        if (parameter.Direction != ComponentParameterDirection.Input && !tag.Writable)
        {
            return new BindingIssue(parameter.Name, source, BindingIssueCode.RequiresWritable, LocalizationService.Get("BindingSourceReadOnlyFormat", source), true);
        }
        // Number accepts integer or double tags, Integer only integer tags, and Boolean only
        // boolean tags. All other parameter types accept any tag type.
        var compatible = parameter.ValueType switch
        {
            ComponentParameterType.Boolean => tag.DataType == TagDataType.Boolean,
            ComponentParameterType.Number => tag.DataType is TagDataType.Integer or TagDataType.Double,
            ComponentParameterType.Integer => tag.DataType == TagDataType.Integer,
            _ => true
        };
        return compatible
            ? new BindingIssue(parameter.Name, source, BindingIssueCode.Compatible, LocalizationService.Get("BindingCompatible"), false)
            : new BindingIssue(parameter.Name, source, BindingIssueCode.TypeMismatch, LocalizationService.Get("BindingTypeMismatchFormat", source), true);
    }

    private bool IsProjectSource(string source)
    {
        var project = _project();
        // Project tags, project and screen-level HMI variables, and system variables all count as
        // project sources.
        return project.Tags.Any(tag => tag.Id == source)
            || project.HmiVariables.Any(variable => variable.Id == source)
            || _screen.HmiVariables.Any(variable => variable.Id == source)
            || SystemVariableCatalog.Find(source) is not null;
    }

    /// <summary>
    /// A key with neither prefix is returned unchanged.
    /// </summary>
    private static string ParameterName(string key) =>
        key.StartsWith(ParameterBindingKeyPrefix, StringComparison.Ordinal) ? key[ParameterBindingKeyPrefix.Length..]
        : key.StartsWith(ParameterKeyPrefix, StringComparison.Ordinal) ? key[ParameterKeyPrefix.Length..]
        : key;
}
