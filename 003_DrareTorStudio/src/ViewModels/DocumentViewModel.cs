using System.Windows.Input;
using DrareTor.MetaML;
using DrareTor.ProjectModel;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;
using DrareTor.Studio.Services.Agent;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// An open screen of the project in the designer: the screen model, its MetaML text (the XML editor's draft)
/// and the versions the designer surface and the object windows check. Every accepted edit becomes one undo step.
/// </summary>
public sealed partial class DocumentViewModel : ObservableObject
{
    private readonly ScreenMetaMlSerializer _serializer;
    private readonly Func<MetaProject> _project;
    private readonly Action<ProjectHistoryEntry> _recordHistory;
    private ScreenDefinition _screen;
    private string _acceptedSource;
    private string _metaMlText;
    private bool _isOpen;
    private bool _isPinned;
    private bool _isDirty;
    private bool _isProjectContextRetired;
    private string? _selectedNodeId;

    internal DocumentViewModel(
        ScreenDefinition screen,
        ScreenMetaMlSerializer serializer,
        Func<MetaProject> project,
        Action<ProjectHistoryEntry> recordHistory)
    {
        _screen = screen;
        _serializer = serializer;
        _project = project;
        _recordHistory = recordHistory;
        // The draft starts equal to the accepted text, so a new document has no unaccepted XML and
        // can be edited unless its project is retired.
        _acceptedSource = _metaMlText = serializer.Serialize(screen);
        // The command can run only while CanModifyAcceptedModel holds; the insertion error text is
        // dropped here.
        InsertNodeCommand = new RelayCommand<NodeInsertionRequest>(request =>
        {
            if (request is not null) InsertNode(request, out _);
        }, _ => CanModifyAcceptedModel);
    }

    /// <summary>Raised with the new node's id after a node was inserted from the palette.</summary>
    public event EventHandler<string>? NodeInserted;

    public static string XmlDraftConflictMessage => LocalizationService.Get("XmlDraftConflict");

    public ScreenDefinition Screen => _screen;

    public string ScreenId => _screen.Id;

    public string Title => _screen.Name + (IsDirty ? " *" : string.Empty);

    public ICommand InsertNodeCommand { get; }

    /// <summary>Raised by every change of the model the designer draws.</summary>
    public long RenderVersion { get; private set; }

    /// <summary>Raised by every accepted change of the screen model (edit, XML accept, undo, redo).</summary>
    public long AcceptedModelRevision { get; private set; }

    public bool IsOpen
    {
        get => _isOpen;
        set => SetProperty(ref _isOpen, value);
    }

    public bool IsPinned
    {
        get => _isPinned;
        set => SetProperty(ref _isPinned, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        set
        {
            if (SetProperty(ref _isDirty, value)) OnPropertyChanged(nameof(Title));
        }
    }

    public string? SelectedNodeId
    {
        get => _selectedNodeId;
        set
        {
            if (SetProperty(ref _selectedNodeId, value)) OnInspectedStateChanged();
        }
    }

    /// <summary>The XML editor's text; it differs from the model until it is accepted.</summary>
    public string MetaMlText
    {
        get => _metaMlText;
        set
        {
            if (!SetProperty(ref _metaMlText, value ?? string.Empty)) return;
            // Text equal to a fresh serialization of the model counts as accepted at once, with no
            // undo step and no revision change.
            if (_metaMlText == CaptureProjectHistorySource())
            {
                // The text follows the model (the model was edited in code): the designer redraws.
                _acceptedSource = _metaMlText;
                Touch();
            }
            OnPropertyChanged(nameof(HasUnacceptedXmlChanges));
            OnPropertyChanged(nameof(CanModifyAcceptedModel));
        }
    }

    public bool HasUnacceptedXmlChanges => _metaMlText != _acceptedSource;

    /// <summary>True once the project this document belonged to was closed or replaced.</summary>
    public bool IsProjectContextRetired
    {
        get => _isProjectContextRetired;
        internal set
        {
            if (SetProperty(ref _isProjectContextRetired, value)) OnPropertyChanged(nameof(CanModifyAcceptedModel));
        }
    }

    /// <summary>
    /// Accept overwrites the XML text with the model's serialization, so model edits stay blocked
    /// while a differing draft exists; otherwise they would drop the draft.
    /// </summary>
    public bool CanModifyAcceptedModel => !IsProjectContextRetired && !HasUnacceptedXmlChanges;

    /// <summary>The project's components and faceplates by id, for the instances on this screen.</summary>
    public IReadOnlyDictionary<string, ComponentDefinition> Components
    {
        get
        {
            var project = _project();
            var map = new Dictionary<string, ComponentDefinition>(StringComparer.Ordinal);
            // Later entries overwrite earlier ones, so a faceplate replaces a component with the
            // same id. The map is rebuilt on every read.
            foreach (var component in project.Components.Concat(project.Faceplates)) map[component.Id] = component;
            return map;
        }
    }

    public IReadOnlyList<TagDefinition> TagDefinitions => _project().Tags.ToArray();

    /// <summary>The screen model as MetaML: the state an undo step returns to.</summary>
    public string CaptureProjectHistorySource() => _serializer.Serialize(_screen);

    /// <summary>Applies <paramref name="edit"/> to the screen as one undo step; false when nothing changed or the model is locked.</summary>
    public bool Edit(string description, Action<ScreenDefinition> edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        if (!CanModifyAcceptedModel) return false;
        var before = CaptureProjectHistorySource();
        edit(_screen);
        var after = CaptureProjectHistorySource();
        // Change is judged on the serialized text: an edit that leaves it identical records no
        // undo step and leaves IsDirty as it was.
        if (before == after) return false;
        Accept(after);
        Record(description, before, after);
        return true;
    }

    /// <summary>Inserts a palette node at the request's position (the screen centre without one).</summary>
    public bool InsertNode(NodeInsertionRequest request, out string error)
    {
        if (!CanModifyAcceptedModel)
        {
            error = XmlDraftConflictMessage;
            return false;
        }
        if (!SceneNodeFactory.TryCreate(request.Kind, _screen.Nodes.Select(node => node.Id), out var node, out error) || node is null)
        {
            return false;
        }
        SceneNodeFactory.ApplyDefaultGeometry(node);
        // Centring example: DesignWidth 1921 and Width 200 give 860.5, which Math.Round's default
        // to-even rounding makes 860.
        node.X = Math.Round(request.X ?? (_screen.DesignWidth - node.Width) / 2);
        node.Y = Math.Round(request.Y ?? (_screen.DesignHeight - node.Height) / 2);
        // The new node goes above every existing one; on an empty screen it starts at 0.
        node.ZIndex = _screen.Nodes.Count == 0 ? 0 : _screen.Nodes.Max(item => item.ZIndex) + 1;
        Edit($"Insert {node.Kind}", screen => screen.Nodes.Add(node));
        // Selection is set after the node is in the model, so the inspector refresh it triggers
        // can find the node.
        SelectedNodeId = node.Id;
        NodeInserted?.Invoke(this, node.Id);
        return true;
    }

    /// <summary>Parses the XML editor's text into the screen model as one undo step.</summary>
    public bool TryAcceptMetaMl(out string error)
    {
        // A failed parse leaves both the draft and the model untouched; the first error
        // diagnostic, else a generic message, is returned.
        var parsed = _serializer.Parse(_metaMlText);
        if (!parsed.IsSuccess || parsed.Value is null)
        {
            error = parsed.Diagnostics.FirstOrDefault(item => item.Severity == DiagnosticSeverity.Error)?.Message
                ?? LocalizationService.Get("XmlInvalid");
            return false;
        }
        var before = CaptureProjectHistorySource();
        Replace(parsed.Value);
        var after = CaptureProjectHistorySource();
        // Accept runs even when the model is unchanged: the draft becomes the canonical
        // serialization, the draft state clears and the document is marked dirty, but no undo step
        // is made.
        Accept(after);
        if (before != after) Record("Edit XML", before, after);
        error = string.Empty;
        return true;
    }

    /// <summary>Drops the XML editor's draft and shows the model again.</summary>
    public void DiscardMetaMlDraft()
    {
        // The field is set directly so the setter's comparison and redraw do not run; no revision
        // is counted.
        _metaMlText = _acceptedSource;
        OnPropertyChanged(nameof(MetaMlText));
        OnPropertyChanged(nameof(HasUnacceptedXmlChanges));
        OnPropertyChanged(nameof(CanModifyAcceptedModel));
    }

    /// <summary>Re-reads the model after it was changed in place (tree edits, agent edits).</summary>
    public void RefreshFromModel()
    {
        Accept(CaptureProjectHistorySource());
        OnPropertyChanged(nameof(Screen));
        OnPropertyChanged(nameof(ScreenId));
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>Sets the screen to a captured MetaML state (undo and redo); no new undo step.</summary>
    internal void RestoreSource(string source)
    {
        var parsed = _serializer.Parse(source);
        // Unparseable history text is ignored. No lock is checked here, and Accept replaces any
        // open XML draft with the restored state.
        if (parsed.Value is null) return;
        Replace(parsed.Value);
        Accept(CaptureProjectHistorySource());
    }

    private void Replace(ScreenDefinition screen)
    {
        var screens = _project().Screens;
        // The old screen is found by reference, so this must run before _screen changes; if the
        // project list lacks it, only this document takes the new screen.
        var index = screens.IndexOf(_screen);
        if (index >= 0) screens[index] = screen;
        _screen = screen;
        // A selection whose node no longer exists in the new screen is cleared.
        if (_selectedNodeId is not null && screen.FindNode(_selectedNodeId) is null) SelectedNodeId = null;
        OnPropertyChanged(nameof(Screen));
        OnPropertyChanged(nameof(ScreenId));
        OnPropertyChanged(nameof(Title));
    }

    private void Accept(string source)
    {
        _acceptedSource = source;
        _metaMlText = source;
        AcceptedModelRevision++;
        IsDirty = true;
        OnPropertyChanged(nameof(MetaMlText));
        OnPropertyChanged(nameof(HasUnacceptedXmlChanges));
        OnPropertyChanged(nameof(CanModifyAcceptedModel));
        OnPropertyChanged(nameof(AcceptedModelRevision));
        OnInspectedStateChanged();
        Touch();
    }

    private void Touch()
    {
        RenderVersion++;
        OnPropertyChanged(nameof(RenderVersion));
    }

    /// <summary>
    /// Each undo step holds two full MetaML snapshots, and undo and redo re-parse them.
    /// </summary>
    private void Record(string description, string before, string after) =>
        _recordHistory(new ProjectHistoryEntry(description, () => RestoreSource(before), () => RestoreSource(after)));

    /// <summary>The selected node or the accepted model changed: the object-editing part refreshes the inspector.</summary>
    partial void OnInspectedStateChanged();

    /// <summary>Marks the document saved: its accepted state is on disk.</summary>
    internal void MarkSaved() => IsDirty = false;
}
