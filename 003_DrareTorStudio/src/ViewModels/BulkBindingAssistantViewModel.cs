/*
 * Builds a table with one row per component parameter for the object being edited through an
 * ObjectEditSession, offers the project's device tags as binding choices, and groups those tags by
 * name prefix, folder and device so matches can be suggested in bulk. Capture snapshots the
 * workspace revision, the accepted model revision and a tag fingerprint, and IsCurrent compares
 * against them to detect stale data. Row edits call Refresh, which previews each pending change
 * and marks the rows that block applying. Apply rechecks everything, sends one batch to the
 * session and recaptures. Dispose unhooks the rows and disposes the session.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using DrareTor.ProjectModel;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

internal sealed class BulkBindingAssistantViewModel : ObservableObject, IDisposable
{
    private readonly StudioViewModel _studio;
    private readonly ObjectEditSession _session;
    /// <summary>
    /// These three snapshot fields are taken in Capture and compared by IsCurrent; if any differs,
    /// the assistant is stale.
    /// </summary>
    private long _workspaceRevision;
    private long _acceptedRevision;
    private string _tags = "";
    /// <summary>
    /// _updating stops RowChanged from refreshing on every row setter while Suggest rewrites all
    /// rows.
    /// </summary>
    private bool _disposed, _updating;
    public DocumentViewModel Document => _session.Document;
    public string NodeId => _session.NodeId;
    public IReadOnlyList<BulkBindingRow> Rows { get; private set; } = Array.Empty<BulkBindingRow>();
    public IReadOnlyList<BindingTagSet> Groups { get; private set; } = Array.Empty<BindingTagSet>();
    public IReadOnlyList<TagReferenceViewModel> Choices { get; private set; } = Array.Empty<TagReferenceViewModel>();

    internal BulkBindingAssistantViewModel(StudioViewModel studio, ObjectEditSession session)
    {
        _studio = studio;
        _session = session;
        Capture();
    }

    /// <summary>
    /// Tags are sorted by Id with ordinal comparison, so reordering the project list leaves the
    /// fingerprint unchanged, while a change to any serialized tag property changes it.
    /// </summary>
    private string TagFingerprint() => JsonSerializer.Serialize(_studio.ProjectTags.OrderBy(t => t.Id, StringComparer.Ordinal));

    private void Capture()
    {
        // Old rows are unhooked before they are replaced, so discarded rows can no longer trigger
        // Refresh.
        foreach (var oldRow in Rows) oldRow.PropertyChanged -= RowChanged;
        _workspaceRevision = _studio.WorkspaceRevision;
        _acceptedRevision = Document.AcceptedModelRevision;
        _tags = TagFingerprint();
        var rows = new List<BulkBindingRow>();
        // Fields are grouped by parameter name, so several selected objects sharing a parameter
        // produce one row.
        foreach (var group in _session.Fields.Where(f => f.Parameter != null).GroupBy(f => f.Parameter!.Name, StringComparer.Ordinal))
        {
            var contract = group.First().Parameter!;
            // A selection may contain mixed values. Show the first exposed value
            // (or contract default) instead of blanking the whole square field.
            var tag = group.FirstOrDefault(ObjectEditSession.IsProjectTagField);
            // Uses the contract binding if there is one, otherwise the first field's value for
            // String parameters, otherwise "". The row's Foreign flag is derived from this value.
            var current = contract.Binding ?? (contract.Type == ComponentParameterType.String ? group.First().Value : "");
            // The key of a project-tag field is preferred, with the first field's key as the
            // fallback.
            var row = new BulkBindingRow(contract.Name, tag?.Key ?? group.First().Key, current, tag != null,
                Document.IsNonProjectSource(current), contract);
            row.PropertyChanged += RowChanged;
            rows.Add(row);
        }
        Rows = rows;
        // Only tags classified as device tags become choices, sorted by Id, and Suggest and
        // Refresh match against this list.
        Choices = _studio.ProjectTags
            .Where(t => DynamicBindingSourceFactory.Classify(t) == DynamicBindingSourceKind.DeviceTag)
            .OrderBy(t => t.Id, StringComparer.Ordinal)
            .Select(t => new TagReferenceViewModel(t, _studio.ProjectDevices, _studio.ProjectConnections, false,
                _studio.Project.Folders.ToArray()))
            .ToArray();
        // BuildGroups reads Choices, so it must run after Choices is assigned.
        Groups = BuildGroups();
        Refresh();
        OnPropertyChanged(nameof(Rows));
        OnPropertyChanged(nameof(Groups));
        OnPropertyChanged(nameof(Choices));
    }

    /// <summary>
    /// Starts with an "all" group, then adds one group for each distinct prefix, folder or device.
    /// The JSON key includes the device and connection, so tags with the same prefix on two devices
    /// form separate groups, and tags whose value is empty are left out for that kind. For example,
    /// "Pump1.Speed" gives the prefix value "PUMP1".
    /// </summary>
    private IReadOnlyList<BindingTagSet> BuildGroups()
    {
        var all = new List<BindingTagSet> { new("all", LocalizationService.Get("BulkAllTags"), Choices.Select(t => t.Id).ToArray()) };
        foreach (var kind in new[] { "prefix", "folder", "device" })
        {
            var mapped = Choices.Select(t => new
            {
                Tag = t,
                Value = kind == "prefix" ? Prefix(t.DisplayName).ToUpperInvariant() :
                    kind == "folder" ? (t.Tag.FolderId ?? "") : (t.Tag.DeviceId ?? ""),
                Key = JsonSerializer.Serialize(new { kind, device = t.Tag.DeviceId ?? "",
                    connection = !string.IsNullOrWhiteSpace(t.Tag.ConnectionId) ? t.Tag.ConnectionId : _studio.Project.FindDevice(t.Tag.DeviceId ?? "")?.ConnectionId ?? "",
                    value = kind == "prefix" ? Prefix(t.DisplayName).ToUpperInvariant() :
                        kind == "folder" ? (t.Tag.FolderId ?? "") : (t.Tag.DeviceId ?? "") })
            }).Where(t => t.Value.Length > 0).GroupBy(t => t.Key, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal);
            // The connection in the key comes from the tag's ConnectionId when it is not blank,
            // otherwise from its device's ConnectionId, otherwise it is "".
            foreach (var g in mapped)
            {
                var first = g.First().Tag;
                // A folder label falls back to the raw folder id when the folder is not found, and
                // a prefix label keeps the first tag's original casing.
                var label = kind == "folder" ? _studio.Project.FindFolder(g.First().Value)?.Name ?? g.First().Value :
                    kind == "device" ? first.DeviceName : Prefix(first.DisplayName);
                all.Add(new(g.Key, LocalizationService.Get("BulkGroup" + kind, label) + " · " +
                    string.Join(" / ", new[] { first.DeviceName, first.ConnectionName,
                        TagReferenceViewModel.FolderPath(first.Tag.FolderId, _studio.Project.Folders.ToArray()) }.Where(v => !string.IsNullOrEmpty(v))),
                    g.Select(t => t.Tag.Id).ToArray()));
            }
        }
        return all;
    }

    /// <summary>
    /// Returns the text after the last '.' or '/'. " Pump1/Motor.Speed " gives "Speed", and a name
    /// with no separator gives the whole trimmed name, because Max(-1,-1)+1 is 0.
    /// </summary>
    internal static string Member(string name)
    {
        var t = name.Trim();
        return t[(Math.Max(t.LastIndexOf('.'), t.LastIndexOf('/')) + 1)..].Trim();
    }
    /// <summary>
    /// Returns the text before the last separator, so "Pump1.Speed" gives "Pump1". No separator, or
    /// one at index 0 as in ".Speed", gives "".
    /// </summary>
    private static string Prefix(string name)
    {
        var t = name.Trim(); var c = Math.Max(t.LastIndexOf('.'), t.LastIndexOf('/'));
        return c <= 0 ? "" : t[..c].Trim();
    }

    /// <summary>
    /// Does nothing when stale or when the group is not one of the current Groups. Each row is
    /// reset to Keep without foreign consent, then matched against the group's tags whose full name
    /// or member equals the row name, ignoring case. With row "Speed" and tags "Pump1.Speed" and
    /// "Pump2.Speed", the result is ambiguous and TagId is "". A single match is assigned
    /// automatically only on a supported row with no current value.
    /// </summary>
    internal void Suggest(BindingTagSet group)
    {
        if (!IsCurrent || !Groups.Contains(group)) return;
        // The finally block clears the flag even if a row setter throws, and then one Refresh
        // covers every row.
        _updating = true;
        try
        {
            foreach (var row in Rows)
            {
                row.ConfirmForeign = false;
                row.Decision = BindingDecision.Keep;
                var matches = Choices.Where(t => group.TagIds.Contains(t.Id)
                    && (string.Equals(t.DisplayName.Trim(), row.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                       || string.Equals(Member(t.DisplayName), row.Name.Trim(), StringComparison.OrdinalIgnoreCase))).ToArray();
                row.Suggestion = LocalizationService.Get(matches.Length == 0 ? "BulkNoMatch" :
                    matches.Length > 1 ? "BulkAmbiguous" : "BulkExact");
                row.TagId = matches.Length == 1 ? matches[0].Id : "";
                if (row.Supported && row.Current.Length == 0 && row.TagId.Length > 0)
                    row.Decision = BindingDecision.Assign;
            }
        }
        finally { _updating = false; }
        Refresh();
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only user-editable properties trigger a refresh, so the Status and BlocksApply values
        // that Refresh sets do not cause another refresh.
        if (!_updating && args.PropertyName is nameof(BulkBindingRow.Decision)
            or nameof(BulkBindingRow.TagId) or nameof(BulkBindingRow.ConfirmForeign)) Refresh();
    }

    /// <summary>
    /// Current bindings are diagnosed once. A row with a pending change is then checked in order:
    /// unsupported, foreign without consent, assigned tag not among the choices, and finally the
    /// document's preview, where Clear is sent as "". A row with no preview falls back to the
    /// existing issue for its parameter.
    /// </summary>
    internal void Refresh()
    {
        var issues = Document.DiagnoseInstanceBindings(NodeId, id =>
            _studio.HmiVariables.Any(v => v.Id == id));
        var live = IsCurrent;
        foreach (var row in Rows)
        {
            BindingIssue? preview = null;
            if (row.Decision != BindingDecision.Keep)
            {
                if (!row.Supported) preview = new(row.Name, "", BindingIssueCode.Unsupported, LocalizationService.Get("BulkUnsupported"), true);
                else if (row.Foreign && !row.ConfirmForeign)
                    preview = new(row.Name, row.Current, BindingIssueCode.Unsupported, LocalizationService.Get("BulkForeignConsent"), true);
                else if (row.Decision == BindingDecision.Assign && Choices.All(t => t.Id != row.TagId))
                    preview = new(row.Name, row.TagId, BindingIssueCode.MissingTag, LocalizationService.Get("BulkNoMatch"), true);
                else preview = Document.PreviewBindingChange(NodeId, row.Key, row.Decision == BindingDecision.Clear ? "" : row.TagId);
            }
            preview ??= issues.FirstOrDefault(i => i.Parameter == row.Name);
            // Only a pending change whose preview is an error blocks Apply; existing errors on
            // rows left at Keep do not.
            row.BlocksApply = row.Decision != BindingDecision.Keep && preview?.IsError == true;
            row.Status = !live ? LocalizationService.Get("ObjectWindowStale") :
                (preview?.Message ?? LocalizationService.Get("BulkUnsupported")) +
                (row.Suggestion.Length == 0 ? "" : " · " + row.Suggestion);
        }
        // IsCurrent and CanApply are computed properties, so listeners are notified explicitly.
        OnPropertyChanged(nameof(IsCurrent)); OnPropertyChanged(nameof(CanApply));
    }

    public bool IsCurrent => !_disposed && _studio.ProjectContextToken == _session.ProjectContextToken &&
        _studio.WorkspaceRevision == _workspaceRevision && Document.AcceptedModelRevision == _acceptedRevision
        && _session.IsCurrent && _tags == TagFingerprint();
    public bool CanApply => IsCurrent && Rows.All(r => !r.BlocksApply);

    /// <summary>
    /// The error text is preset to the stale message and replaced by the first blocking row's
    /// status when a row blocks. Clear rows map to "". Consent is sent for every row with
    /// ConfirmForeign, whatever its decision. On success, Capture rebuilds the rows from the new
    /// revisions, which drops the previous decisions.
    /// </summary>
    internal bool Apply(out string error)
    {
        Refresh(); error = LocalizationService.Get("ObjectWindowStale");
        if (!IsCurrent) return false;
        var blocking = Rows.FirstOrDefault(r => r.BlocksApply);
        if (blocking != null) { error = blocking.Status; return false; }
        var changes = Rows.Where(r => r.Decision != BindingDecision.Keep)
            .ToDictionary(r => r.Key, r => r.Decision == BindingDecision.Clear ? "" : r.TagId, StringComparer.Ordinal);
        var confirmations = Rows.Where(r => r.ConfirmForeign).Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        if (!_session.TryApplyBindingBatch(changes, confirmations, out error)) return false;
        Capture(); return true;
    }

    /// <summary>
    /// Lists, one line per issue, the errors and the Unsupported or Unavailable issues for every
    /// component instance on every screen, each in the form "screen / node / parameter: message
    /// [source]".
    /// </summary>
    internal string ProjectProblems() => string.Join(Environment.NewLine, _studio.Project.Screens
        .SelectMany(screen => screen.Nodes.OfType<ComponentInstanceNode>().SelectMany(node =>
        Document.DiagnoseInstanceBindings(node, id => _studio.HmiVariables.Any(v => v.Id == id))
            .Where(issue => issue.IsError || issue.Code is BindingIssueCode.Unsupported or BindingIssueCode.Unavailable)
            .Select(issue => $"{screen.Name} / {node.Id} / {issue.Parameter}: {issue.Message} [{issue.Source}]"))));

    public void Dispose()
    {
        // Repeat calls return early, so the session is disposed only once.
        if (_disposed) return;
        _disposed = true;
        foreach (var row in Rows) row.PropertyChanged -= RowChanged;
        _session.Dispose(); Rows = Array.Empty<BulkBindingRow>();
    }
}
