/*
 * Binds an editor to one node of a screen document and keeps a snapshot of the document taken at
 * each Reload: its render revision, history source, MetaML text, serialized component definition
 * and screen identity. Reload builds the editable Fields from the node property catalog and, for
 * component instances, from the definition's parameters. Each mutating operation first checks that
 * the snapshot still matches the document (IsCurrent) and that no draft is pending. It then passes
 * the snapshot and the changes to a document Try method and reloads on success. Checkpoints let a
 * later operation confirm that neither the document nor the draft values changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DrareTor.MetaML;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

internal sealed class ObjectEditSession : IDisposable
{
    /// <summary>
    /// Snapshot used by deferred operations. The screen is held weakly, so a checkpoint never keeps
    /// a screen alive. WorkspaceRevision is null when the session has no workspace revision source,
    /// and the comparison is then skipped.
    /// </summary>
    internal sealed record EditorCheckpoint(
        long Revision,
        string Source,
        string Xml,
        string Definition,
        WeakReference<ScreenDefinition> Screen,
        long? WorkspaceRevision,
        IReadOnlyDictionary<string, string> Draft);

    /// <summary>
    /// Set by a successful Reload and left null if the first Reload fails, which is why IsCurrent
    /// reads it with a null-conditional.
    /// </summary>
    private WeakReference<ScreenDefinition> _screenIdentity = null!;
    /// <summary>
    /// Evaluated on every IsValid check, so the owner can invalidate the session from outside.
    /// </summary>
    private readonly Func<bool> _contextValid;
    /// <summary>
    /// Defaults to a check that rejects every reference when the constructor receives none.
    /// </summary>
    private readonly Func<ComponentParameterType, string, bool> _referenceExists;
    /// <summary>
    /// Optional. Without it, tag drops and tag assignment are refused and no binding assistant is
    /// created.
    /// </summary>
    private readonly Func<long> _workspaceRevision;
    private readonly Func<IReadOnlyList<TagDefinition>> _dynamicSources;
    /// <summary>
    /// Set only by Dispose, and it makes IsValid false from then on.
    /// </summary>
    private bool _closed;

    // A bound data-source parameter cannot be rewritten from the text editor.
    internal static bool IsPreservedTagSource(ObjectPropertyField field) =>
        field.Parameter is { Type: ComponentParameterType.Tag, Binding.Length: > 0 };

    /// <summary>
    /// True only for bindable, non-output parameters. Tag-type parameters qualify through their own
    /// "ComponentParameter:" value field unless the source is preserved. Other types qualify
    /// through the "ComponentParameterBinding:" field, where `&lt;= Color` compares enum order, so
    /// every type declared at or before Color counts.
    /// </summary>
    internal static bool IsProjectTagField(ObjectPropertyField field) =>
        field.Parameter is { Bindable: true, Direction: not ComponentParameterDirection.Output } parameter &&
        ((parameter.Type == ComponentParameterType.Tag &&
          !IsPreservedTagSource(field) &&
          field.Key.StartsWith("ComponentParameter:", StringComparison.Ordinal)) ||
         (parameter.Type <= ComponentParameterType.Color &&
          field.Key.StartsWith("ComponentParameterBinding:", StringComparison.Ordinal)));

    // A stale-token attempt is refused before any tag reference is created.
    internal bool CanAssignProjectTag(string key, ProjectTagDragPayload payload, out string error)
    {
        // Default message, which stays in place when any of the token or revision checks fails.
        error = LocalizationService.Get("ObjectWindowStale");
        // A pending draft is reported before staleness, so the user sees the draft message even if
        // the session is also stale.
        if (HasDraft)
        {
            error = LocalizationService.Get("ConnectedPendingDraft");
            return false;
        }
        // The drag payload must carry the expected format, this session's project context token
        // and the workspace revision at this moment. A drag started in another opening or before a
        // workspace change is refused.
        if (!IsCurrent ||
            payload.Format != "DrareTor.ProjectTag.Scoped/1" ||
            payload.Opening != ProjectContextToken ||
            _workspaceRevision is null ||
            payload.Revision != _workspaceRevision())
        {
            return false;
        }
        var field = Fields.FirstOrDefault(f => f.Key == key);
        if (field is null || !IsProjectTagField(field))
        {
            error = LocalizationService.Get("ObjectWindowSourceType");
            return false;
        }
        var tag = Document.TagDefinitions.FirstOrDefault(t => t.Id == payload.TagId);
        if (tag is null)
        {
            error = LocalizationService.Get("BindingSourceNotFoundFormat", payload.TagId);
            return false;
        }
        // The tag's data type and writability must still match what the drag recorded, so a tag
        // edited since the drag began is rejected.
        if (tag.DataType != payload.DataType || tag.Writable != payload.Writable)
        {
            error = LocalizationService.Get("ObjectWindowSourceType");
            return false;
        }
        // The document makes the final decision for this node and key.
        return Document.CanSetParameterSource(NodeId, key, tag.Id, out error);
    }

    internal bool TryAssignProjectTag(
        string key,
        ProjectTagDragPayload payload,
        out string error)
    {
        // The full check runs again immediately before writing, so an assignment never skips
        // validation.
        if (!CanAssignProjectTag(key, payload, out error))
        {
            return false;
        }
        return SetParameterSource(key, payload.TagId, out error);
    }

    internal bool TryRemoveProjectTag(string key, out string error)
    {
        error = LocalizationService.Get("ObjectWindowStale");
        if (!IsCurrent || HasDraft)
        {
            return false;
        }
        var field = Fields.FirstOrDefault(f => f.Key == key);
        if (field is null || !IsProjectTagField(field))
        {
            return false;
        }

        // Removing a tag means writing an empty source through the same path as an assignment.
        return SetParameterSource(key, "", out error);
    }

    /// <summary>
    /// Callers have already confirmed that the key exists, so First does not miss. An unchanged
    /// value returns success without touching the document or reloading.
    /// </summary>
    private bool SetParameterSource(string key, string source, out string error)
    {
        var field = Fields.First(f => f.Key == key);
        if (field.Value == source)
        {
            error = "";
            return true;
        }
        var changes = new Dictionary<string, string> { [key] = source };
        // Sends the revision and sources captured at the last Reload together with the single
        // change.
        if (!Document.TryApplyObjectProperties(
            NodeId,
            Revision,
            _source,
            _xmlSource,
            changes,
            _referenceExists,
            out error))
        {
            return false;
        }

        // Reloads so that Fields, their initial values and the snapshot reflect the new document
        // state.
        return Reload(out error);
    }

    // Built only against a current, draft-free editor session.
    internal BulkBindingAssistantViewModel? CreateBindingAssistant(StudioViewModel studio)
    {
        if (!IsCurrent ||
            HasDraft ||
            studio.ProjectContextToken != ProjectContextToken ||
            _workspaceRevision is null)
        {
            return null;
        }
        // Creates a second session over the same document and node. Its validity lambda captures
        // this session, so disposing this one or starting a draft here invalidates the assistant.
        // No dynamic-source factory is passed, so the default is used.
        var shared = new ObjectEditSession(
            ProjectContextToken, Document, NodeId,
            () => !_closed && !HasDraft && _contextValid(),
            _referenceExists,
            _workspaceRevision);
        return new BulkBindingAssistantViewModel(studio, shared);
    }

    // One mutation for the whole batch; this session's editor reloads afterwards.
    internal bool TryApplyBindingBatch(
        IReadOnlyDictionary<string, string> changes,
        IReadOnlySet<string> confirmedForeignSources,
        out string error)
    {
        // Nothing is written until every entry passes. The first failing entry aborts the whole
        // batch.
        error = LocalizationService.Get("ObjectWindowStale");
        if (!IsCurrent || HasDraft) return false;
        var effective = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, source) in changes)
        {
            var field = Fields.FirstOrDefault(field => field.Key == key);
            // A key that is unknown or not a project tag field aborts the batch with the stale
            // message.
            if (field is null || !IsProjectTagField(field)) return false;
            // Overwriting a source that is not a project tag needs explicit consent for that key.
            if (Document.IsNonProjectSource(field.Value) && !confirmedForeignSources.Contains(key))
            {
                error = LocalizationService.Get("BulkForeignConsent");
                return false;
            }
            // Each change is previewed separately, and an error from the preview becomes the
            // returned message.
            var issue = Document.PreviewBindingChange(NodeId, key, source);
            if (issue.IsError)
            {
                error = issue.Message;
                return false;
            }
            // Clearing a Tag-type parameter writes the parameter's default value rather than an
            // empty string. Clearing a binding field writes "" as given.
            effective[key] = source.Length == 0 && field.Parameter is { Type: ComponentParameterType.Tag }
                ? field.Parameter.DefaultValue
                : source;
        }
        // All effective changes are applied in a single call, and the session reloads afterwards.
        if (!Document.TryApplyObjectProperties(
                NodeId, Revision, _source, _xmlSource, effective, _referenceExists, out error))
        {
            return false;
        }
        return Reload(out error);
    }

    internal bool TryApplyCommandMapping(
        string command,
        ComponentCommandMappingDefinition mapping,
        EditorCheckpoint checkpoint,
        MetaProject project,
        out string error)
    {
        error = LocalizationService.Get("ObjectWindowStale");
        // A checkpoint that no longer matches returns the stale message before the draft check.
        if (!IsEditorCheckpointCurrent(checkpoint)) return false;
        if (HasDraft)
        {
            error = LocalizationService.Get("ConnectedPendingDraft");
            return false;
        }
        if (!Document.TryApplyObjectCommandMapping(
            NodeId, Revision, _source, _xmlSource, command, mapping, project, out error))
        {
            return false;
        }
        return Reload(out error);
    }

    internal ObjectEditSession(
        string projectContextToken,
        DocumentViewModel document,
        string nodeId,
        Func<bool> contextValid,
        Func<ComponentParameterType, string, bool>? referenceExists = null,
        Func<long>? workspaceRevision = null,
        Func<IReadOnlyList<TagDefinition>>? dynamicSources = null)
    {
        ProjectContextToken = projectContextToken;
        Document = document;
        DocumentId = document.ScreenId;
        NodeId = nodeId;
        _contextValid = contextValid;
        // A missing reference check is replaced by one that always answers false.
        _referenceExists = referenceExists ?? ((_, _) => false);
        _workspaceRevision = workspaceRevision;
        // The default source list is rebuilt from the document's current tags and HMI variables
        // each time it is read.
        _dynamicSources = dynamicSources
            ?? (() => DynamicBindingSourceFactory.Create(
                Document.TagDefinitions,
                Document.Screen.HmiVariables));
        // The result is ignored. If the node is already gone, Fields stays empty and IsCurrent
        // stays false.
        Reload(out _);
    }

    internal DocumentViewModel Document { get; }
    internal string ProjectContextToken { get; }
    internal string DocumentId { get; }
    internal string NodeId { get; }
    internal string InstanceScope { get; private set; } = "";
    internal long Revision { get; private set; }
    internal string RevisionFingerprint { get; private set; } = "";
    /// <summary>
    /// Compares each field's value with its initial value, so a session with no fields never has a
    /// draft.
    /// </summary>
    internal bool HasDraft => Fields.Any(item => item.Value != item.InitialValue);
    internal IReadOnlyList<ObjectPropertyField> Fields { get; private set; } = [];
    private string _source = "";
    private string _xmlSource = "";
    private string _definitionSource = "";

    /// <summary>
    /// Structural checks only: the session is open, the context holds, the same screen is open and
    /// the node still exists.
    /// </summary>
    internal bool IsValid =>
        !_closed &&
        !Document.IsProjectContextRetired &&
        _contextValid() &&
        Document.IsOpen &&
        Document.ScreenId == DocumentId &&
        Document.Screen.FindNode(NodeId) is not null;

    /// <summary>
    /// Adds the snapshot comparisons to IsValid. An edit made elsewhere that changes the render
    /// version, history source, MetaML text or the component definition makes this false until
    /// Reload.
    /// </summary>
    internal bool IsCurrent =>
        IsValid &&
        _screenIdentity?.TryGetTarget(out var screen) == true &&
        ReferenceEquals(screen, Document.Screen) &&
        Revision == Document.RenderVersion &&
        _source == Document.CaptureProjectHistorySource() &&
        _xmlSource == Document.MetaMlText &&
        _definitionSource == DefinitionSource();

    /// <summary>
    /// For a component instance with a known definition, returns that definition's serialized
    /// MetaML. It returns "" otherwise, so plain nodes still compare consistently.
    /// </summary>
    private string DefinitionSource() =>
        Document.Screen.FindNode(NodeId) is ComponentInstanceNode local &&
        Document.Components.TryGetValue(local.DefinitionId, out var definition)
            ? new ComponentMetaMlSerializer().Serialize(definition)
            : "";

    internal bool Reload(out string error)
    {
        error = "";
        if (!IsValid)
        {
            error = LocalizationService.Get("ObjectWindowMissing");
            return false;
        }
        // The MetaML text must parse, and re-serialize to exactly the history source. Any mismatch
        // is treated as a stale session.
        var parsed = new ScreenMetaMlSerializer().Parse(Document.MetaMlText);
        if (!parsed.IsSuccess ||
            new ScreenMetaMlSerializer().Serialize(parsed.Value!) != Document.CaptureProjectHistorySource())
        {
            error = LocalizationService.Get("ObjectWindowStale");
            return false;
        }
        // IsValid has just confirmed that the node exists.
        var node = Document.Screen.FindNode(NodeId)!;
        // For example, an instance "V1" of definition "Valve" gives "Valve/V1", and a plain node
        // "n3" gives "screen/n3".
        InstanceScope = node is ComponentInstanceNode instance
            ? instance.DefinitionId + "/" + instance.Id
            : "screen/" + NodeId;
        // Uses the catalog properties for this single node and drops legacy dynamic-binding
        // properties. A property counts as component-specific when SceneNode has no public
        // property of that name.
        var fields = NodePropertyCatalog.Common([node])
            .Where(descriptor => !NodePropertyCatalog.IsLegacyDynamicBinding(descriptor.PropertyName))
            .Select(descriptor => new ObjectPropertyField(
                descriptor.Key,
                NodePropertyCatalog.PropertyName(descriptor.PropertyName),
                NodePropertyCatalog.CategoryName(descriptor.Category),
                descriptor.Read(node),
                descriptor.Options(node))
            {
                CategoryKey = descriptor.Category,
                IsComponentSpecific = typeof(SceneNode).GetProperty(descriptor.PropertyName) is null,
                IsColor = NodePropertyCatalog.IsColor(descriptor.PropertyName),
                IsTagReference = NodePropertyCatalog.IsTagReference(descriptor.PropertyName),
                RequiresWritableTag = NodePropertyCatalog.RequiresWritableTag(
                    descriptor.PropertyName),
                DynamicBindingTarget = NodePropertyCatalog.DynamicBindingTarget(
                    descriptor.PropertyName, [node])
            }).ToList();
        // Component instances also get one field per definition parameter, placed after the
        // catalog fields.
        if (node is ComponentInstanceNode definitionNode &&
            Document.Components.TryGetValue(definitionNode.DefinitionId, out var definition))
        {
            foreach (var parameter in definition.Parameters)
            {
                // Uses the override when one exists and the default otherwise. A Boolean such as
                // "true" is normalized to "True" so that it matches the option list. Text that
                // does not parse as a Boolean is kept unchanged.
                var value = definitionNode.Overrides.TryGetValue(parameter.Name, out var item)
                    ? item
                    : parameter.DefaultValue;
                if (parameter.ValueType == ComponentParameterType.Boolean && bool.TryParse(value, out var boolValue))
                {
                    value = boolValue.ToString();
                }
                definitionNode.ParameterBindings.TryGetValue(parameter.Name, out var primaryBinding);
                // A parameter is marked bindable if it is Tag-typed or if the parameter semantics
                // declare it bindable.
                var contract = new LibraryParameterContract(
                    parameter.Name,
                    parameter.ValueType,
                    parameter.Direction,
                    parameter.IsRequired,
                    parameter.DefaultValue,
                    definitionNode.Overrides.TryGetValue(parameter.Name, out var overrideValue)
                        ? overrideValue
                        : null,
                    primaryBinding,
                    parameter.ValueType == ComponentParameterType.Tag
                    || ComponentParameterSemantics.IsBindable(parameter));
                var popup = new ObjectPropertyField(
                    "ComponentParameter:" + parameter.Name,
                    string.IsNullOrWhiteSpace(parameter.DisplayName)
                        ? parameter.Name
                        : parameter.DisplayName,
                    LocalizationService.Get("ComponentEditorParameters"),
                    value,
                    parameter.ValueType == ComponentParameterType.Boolean ? ["True", "False"] : [])
                {
                    Parameter = contract,
                    CategoryKey = "Parameters",
                    IsComponentSpecific = true,
                    IsColor = parameter.ValueType == ComponentParameterType.Color
                };
                fields.Add(popup);
                // Non-tag bindable inputs get a second field for their source. Tag-type parameters
                // take their source in the value field itself.
                if (parameter.ValueType != ComponentParameterType.Tag &&
                    ComponentParameterSemantics.IsBindable(parameter) &&
                    parameter.Direction != ComponentParameterDirection.Output)
                {
                    fields.Add(new ObjectPropertyField(
                        "ComponentParameterBinding:" + parameter.Name,
                        LocalizationService.Get("ComponentParameterSourceFormat", parameter.Name),
                        NodePropertyCatalog.CategoryName("Relations"),
                        definitionNode.ParameterBindings.TryGetValue(parameter.Name, out var binding)
                            ? binding
                            : "",
                        [])
                    {
                        Parameter = contract,
                        CategoryKey = "ParameterBindings",
                        IsComponentSpecific = true
                    });
                }
            }
        }
        // The snapshot is stored only after the fields are built and the round-trip check has
        // passed, so its values all come from the same document state.
        Fields = fields;
        _screenIdentity = new WeakReference<ScreenDefinition>(Document.Screen);
        _source = Document.CaptureProjectHistorySource();
        _xmlSource = Document.MetaMlText;
        Revision = Document.RenderVersion;
        _definitionSource = DefinitionSource();
        // The fingerprint is the first 12 hex characters, which is 6 bytes, of the SHA-256 of the
        // UTF-8 history source.
        RevisionFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_source)))[..12];
        return true;
    }

    internal bool Apply(out string error)
    {
        error = "";
        if (!IsCurrent)
        {
            error = LocalizationService.Get("ObjectWindowStale");
            return false;
        }
        // Only fields whose value differs from the initial value are sent. An empty set still goes
        // through the document call.
        var changes = Fields
            .Where(field => field.Value != field.InitialValue)
            .ToDictionary(field => field.Key, field => field.Value, StringComparer.Ordinal);
        // A preserved external source cannot be rewritten from static text.
        if (Fields.Any(f => changes.ContainsKey(f.Key) && IsPreservedTagSource(f))) {
            error = LocalizationService.Get("ConnectedPreserveSource");
            return false;
        }
        if (!Document.TryApplyObjectProperties(
            NodeId, Revision, _source, _xmlSource, changes, _referenceExists, out error))
        {
            return false;
        }
        return Reload(out error);
    }

    public void Dispose()
    {
        _closed = true;
        // Clearing Fields also makes HasDraft false.
        Fields = [];
    }

    internal EditorCheckpoint CaptureEditorCheckpoint()
    {
        return new EditorCheckpoint(
            Revision, _source, _xmlSource, _definitionSource, _screenIdentity, _workspaceRevision?.Invoke(),
            Fields.ToDictionary(field => field.Key, field => field.Value));
    }

    internal bool IsEditorCheckpointCurrent(EditorCheckpoint checkpoint)
    {
        // Along with the snapshot, the draft must match exactly, with the same field count and
        // equal values. Any edit typed since the capture invalidates the checkpoint.
        return IsCurrent &&
            checkpoint.Revision == Document.RenderVersion &&
            checkpoint.Source == Document.CaptureProjectHistorySource() &&
            checkpoint.Xml == Document.MetaMlText &&
            checkpoint.Definition == DefinitionSource() &&
            checkpoint.Screen?.TryGetTarget(out var screen) == true &&
            ReferenceEquals(screen, Document.Screen) &&
            (checkpoint.WorkspaceRevision is null || checkpoint.WorkspaceRevision == _workspaceRevision?.Invoke()) &&
            checkpoint.Draft.Count == Fields.Count &&
            Fields.All(field => checkpoint.Draft.TryGetValue(field.Key, out var value) && value == field.Value);
    }

    /// <summary>
    /// Evaluated on every access, with no caching.
    /// </summary>
    internal IReadOnlyList<TagDefinition> DynamicSources => _dynamicSources();

    /// <summary>
    /// Returns null when the session is stale, the key is unknown, or a color target holds a value
    /// that is not a CSS color.
    /// </summary>
    internal string? PropertyFallback(string key)
    {
        if (!IsCurrent || Document.Screen.FindNode(NodeId) is not { } node)
        {
            return null;
        }
        var field = Fields.FirstOrDefault(field => field.Key == key);
        if (field is null)
        {
            return null;
        }
        if (PropertyBindingSemantics.IsColorTarget(field.DynamicBindingTarget) &&
            !PropertyBindingSemantics.IsCssColor(field.Value))
        {
            return null;
        }
        if (key is "Opacity" or "FillOpacity" or "StrokeOpacity" or "TextOpacity" or "DisabledOpacity")
        {
            // Opacity keys are read live from the node by reflection and formatted with the
            // invariant culture, so 0.5 becomes "0.5" in any locale.
            return Convert.ToString(node.GetType().GetProperty(key)!.GetValue(node), CultureInfo.InvariantCulture);
        }
        return field.Value;
    }

    internal PropertyBindingDefinition? GetPropertyBinding(string key)
    {
        // Only fields that have a dynamic-binding target can return a binding.
        if (!IsCurrent ||
            Fields.FirstOrDefault(field => field.Key == key)?.DynamicBindingTarget is not { } target)
        {
            return null;
        }
        return Document.GetObjectPropertyBinding(NodeId, target);
    }

    internal bool TryApplyPropertyBinding(
        string key,
        PropertyBindingDefinition? definition,
        EditorCheckpoint checkpoint,
        out string error)
    {
        error = LocalizationService.Get("ObjectWindowStale");
        // The checkpoint is checked before the draft, so a stale checkpoint reports the stale
        // message.
        if (!IsEditorCheckpointCurrent(checkpoint))
        {
            return false;
        }
        if (HasDraft)
        {
            error = LocalizationService.Get("ConnectedPendingDraft");
            return false;
        }
        // A key without a dynamic-binding target returns false with the stale message.
        if (Fields.FirstOrDefault(field => field.Key == key)?.DynamicBindingTarget is not { } target)
        {
            return false;
        }
        // Passes the current dynamic sources to the document along with the snapshot.
        if (!Document.TryApplyObjectPropertyBinding(
            NodeId, Revision, _source, _xmlSource, target, definition, DynamicSources, out error))
        {
            return false;
        }
        return Reload(out error);
    }

    internal bool CanConfigurePropertyDrop(
        string key,
        ProjectTagDragPayload payload,
        out string error)
    {
        // Unlike CanAssignProjectTag, this checks the draft last, so token, revision, field and
        // tag mismatches are reported as stale first.
        error = LocalizationService.Get("ObjectWindowStale");
        if (!IsCurrent ||
            _workspaceRevision is null ||
            payload.Format != "DrareTor.ProjectTag.Scoped/1" ||
            payload.Opening != ProjectContextToken ||
            payload.Revision != _workspaceRevision())
        {
            return false;
        }
        // Only a tag reference or a dynamic-binding target accepts a dropped tag.
        var field = Fields.FirstOrDefault(field => field.Key == key);
        // Only a tag reference or a dynamic-binding target accepts a dropped tag.
        if (field is null ||
            (!field.IsTagReference && field.DynamicBindingTarget is null))
        {
            return false;
        }

        var tag = Document.TagDefinitions.FirstOrDefault(tag => tag.Id == payload.TagId);
        if (tag is null || tag.DataType != payload.DataType || tag.Writable != payload.Writable)
        {
            return false;
        }
        // A field that writes to its tag needs a writable tag.
        if (field.RequiresWritableTag && !tag.Writable)
        {
            error = LocalizationService.Get("BindingSourceReadOnlyFormat", tag.Id);
            return false;
        }
        if (HasDraft)
        {
            error = LocalizationService.Get("ConnectedPendingDraft");
            return false;
        }
        // Success clears the default stale message.
        error = string.Empty;
        return true;
    }
}
