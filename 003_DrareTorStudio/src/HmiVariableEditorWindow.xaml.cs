/*
 * Edits one HMI variable definition in a modal dialog and hands back a validated copy. The
 * constructor clones the incoming definition into Item, sorts the screen choices by display name
 * and binds the window to itself, so all edits land on the clone. Changing the scope calls
 * UpdateScreenState, which clears the screen for project scope or picks a default screen for
 * screen scope. Apply checks the name, the screen and the initial value in that order, stops at
 * the first failure with a status message, and otherwise trims the text fields, stores a further
 * clone in Result and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;
using System.Windows;

namespace DrareTor.Studio;

public partial class HmiVariableEditorWindow : Window, INotifyPropertyChanged
{
    private string _statusText = string.Empty;

    /// <summary>
    /// Used when only screen ids are known: each id serves as both Id and DisplayName, so the list
    /// sorts and shows by the raw id.
    /// </summary>
    public HmiVariableEditorWindow(
        HmiVariableDefinition item,
        IEnumerable<string> screenIds)
        : this(item, screenIds.Select(id => new HmiScreenOption(id, id)))
    {
    }

    public HmiVariableEditorWindow(
        HmiVariableDefinition item,
        IEnumerable<HmiScreenOption> screens)
    {
        // Edits go to this clone, so the caller's definition stays unchanged when the dialog is
        // cancelled.
        Item = Clone(item);
        ScreenOptions = screens.OrderBy(value => value.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Taken from the already sorted options; Apply uses it to check that a screen-scoped
        // variable points at a listed screen.
        ScreenIds = ScreenOptions.Select(value => value.Id).ToArray();
        InitializeComponent();
        DataContext = this;
        // Runs after InitializeComponent, because ScreenBox does not exist before then.
        UpdateScreenState();
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>
    /// Each label is looked up under the key "HmiScope" plus the enum name, so a scope such as
    /// Project reads the key HmiScopeProject.
    /// </summary>
    public IReadOnlyList<HmiEditorOption<HmiVariableScope>> Scopes { get; } = Enum.GetValues<HmiVariableScope>()
        .Select(value => new HmiEditorOption<HmiVariableScope>(
            value,
            LocalizationService.Get($"HmiScope{value}"),
            ""))
        .ToArray();

    public IReadOnlyList<HmiEditorOption<HmiVariableType>> DataTypes { get; } = Enum.GetValues<HmiVariableType>()
        .Select(value => new HmiEditorOption<HmiVariableType>(
            value,
            LocalizationService.Get($"HmiType{value}"),
            ""))
        .ToArray();

    public HmiVariableDefinition Item { get; }
    public IReadOnlyList<HmiScreenOption> ScreenOptions { get; }
    public IReadOnlyList<string> ScreenIds { get; }

    public HmiVariableDefinition? Result { get; private set; }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            _statusText = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Scope_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => UpdateScreenState();

    private void UpdateScreenState()
    {
        // Guards calls that arrive before InitializeComponent has created the controls.
        if (ScreenBox is null)
            return;
        ScreenBox.IsEnabled = Item.Scope == HmiVariableScope.Screen;
        if (Item.Scope == HmiVariableScope.Project)
        {
            Item.ScreenId = null;
            return;
        }

        // Example: with options sorted as "Alarms", "Main", a screen-scoped variable with no
        // screen gets the Alarms id. With no options the id stays blank, and Apply then rejects
        // it.
        if (string.IsNullOrWhiteSpace(Item.ScreenId) && ScreenOptions.Count > 0)
        {
            Item.ScreenId = ScreenOptions[0].Id;
            ScreenBox.SelectedValue = Item.ScreenId;
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Item.Name))
        {
            StatusText = LocalizationService.Get("VariableNameRequired");
            return;
        }

        // The screen id must be non-blank and also one of the offered ids, so an id for a screen
        // that no longer exists fails here.
        if (Item.Scope == HmiVariableScope.Screen
            && (string.IsNullOrWhiteSpace(Item.ScreenId)
                || !ScreenIds.Contains(Item.ScreenId)))
        {
            StatusText = LocalizationService.Get("VariableScreenRequired", Item.Name);
            return;
        }

        if (!LocalVariableWorkbookService.TryValidateInitial(
            Item.DataType,
            Item.InitialValue,
            out var error))
        {
            StatusText = error;
            return;
        }

        // Trimming happens only after validation passes, so a name of only spaces has already been
        // rejected above.
        Item.Name = Item.Name.Trim();
        Item.Description = Item.Description.Trim();
        // Result is a separate clone, so later changes to Item through the still-open bindings do
        // not alter it.
        Result = Clone(Item);
        DialogResult = true;
    }

    /// <summary>
    /// Copies each property by hand; a property added to HmiVariableDefinition is lost in both
    /// editor windows unless it is added here.
    /// </summary>
    internal static HmiVariableDefinition Clone(HmiVariableDefinition source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Description = source.Description,
        DataType = source.DataType,
        InitialValue = source.InitialValue,
        Persistent = source.Persistent,
        Scope = source.Scope,
        ScreenId = source.ScreenId
    };

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
