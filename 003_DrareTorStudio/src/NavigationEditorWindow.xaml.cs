/*
 * Edits a navigation menu as a tree in a dialog and writes the result back as a flat item list.
 * The constructor clones the incoming menu, fills the form controls and builds a tree of
 * NavigationItemRow objects from each item's ParentId and Order. Toolbar handlers then reshape
 * that tree in place through each row's Parent and Children, and every row writes its field edits
 * straight into its own cloned model. Apply_Click checks the menu and every item's target, then
 * walks the tree depth-first to produce ResultMenu, assigning fresh ParentId and Order values. The
 * caller's menu is never modified.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System;

namespace DrareTor.Studio;

public partial class NavigationEditorWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Private clone of the caller's menu. It supplies the initial items and the style fields that
    /// this dialog has no controls for.
    /// </summary>
    private readonly NavigationMenuDefinition _source;
    private NavigationItemRow? _selectedItem;
    private string _statusText = string.Empty;

    /// <summary>Edits a copy of <paramref name="menu"/>; <see cref="ResultMenu"/> holds the edited menu after OK.</summary>
    public NavigationEditorWindow(
        NavigationMenuDefinition menu,
        IEnumerable<NavigationTargetOption> targets,
        IEnumerable<NavigationActionTargetOption> actionTargets)
    {
        ArgumentNullException.ThrowIfNull(menu);
        // Cloning first means that cancelling the dialog leaves the caller's menu untouched.
        _source = CloneMenu(menu);
        // Both option lists are sorted by name, ignoring case under the current culture, so every
        // picker shows them alphabetically.
        Targets = targets.OrderBy(target => target.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        ActionTargets = actionTargets.OrderBy(target => target.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // The form controls exist only after InitializeComponent, so they are filled after it.
        InitializeComponent();
        IdBox.Text = _source.Id;
        NameBox.Text = _source.Name;
        DescriptionBox.Text = _source.Description;
        PresentationBox.ItemsSource = Enum.GetValues<NavigationPresentation>();
        PresentationBox.SelectedItem = _source.Presentation;
        OrientationBox.ItemsSource = Enum.GetValues<NavigationOrientation>();
        OrientationBox.SelectedItem = _source.Orientation;
        SubmenuModeBox.ItemsSource = Enum.GetValues<NavigationSubmenuMode>();
        SubmenuModeBox.SelectedItem = _source.SubmenuMode;
        ShowIconsBox.IsChecked = _source.ShowIcons;
        ShowBadgesBox.IsChecked = _source.ShowBadges;
        ShowSearchBox.IsChecked = _source.ShowSearch;
        ShowBackBox.IsChecked = _source.ShowBackButton;
        ShowForwardBox.IsChecked = _source.ShowForwardButton;
        ShowBreadcrumbsBox.IsChecked = _source.ShowBreadcrumbs;
        RebuildTree();
    }

    public ObservableCollection<NavigationItemRow> RootItems { get; } = [];
    public IReadOnlyList<NavigationTargetOption> Targets { get; }
    public IReadOnlyList<NavigationActionTargetOption> ActionTargets { get; }
    public IReadOnlyList<NavigationItemKind> ItemKinds { get; } = Enum.GetValues<NavigationItemKind>();
    public NavigationMenuDefinition? ResultMenu { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public NavigationItemRow? SelectedItem
    {
        get => _selectedItem;
        // The list of allowed targets depends on the selected row's kind, so it is refreshed along
        // with the selection.
        private set { _selectedItem = value; OnPropertyChanged(); OnPropertyChanged(nameof(AvailableTargets)); }
    }

    /// <summary>
    /// Screen rows may pick only Standard screens, and Popup rows only Popup or Common screens.
    /// With no selection, or any other kind, the list is empty.
    /// </summary>
    public IReadOnlyList<NavigationTargetOption> AvailableTargets =>
        SelectedItem?.Kind switch
        {
            NavigationItemKind.Screen => Targets.Where(target => target.Kind == ScreenKind.Standard).ToArray(),
            NavigationItemKind.Popup => Targets.Where(target => target.Kind is ScreenKind.Popup or ScreenKind.Common).ToArray(),
            _ => Array.Empty<NavigationTargetOption>()
        };

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Builds the row tree from the flat item list. Every row is created before any linking, so a
    /// child is attached correctly even when its parent sorts after it.
    /// </summary>
    private void RebuildTree()
    {
        RootItems.Clear();
        // Ids are keyed ordinally, and ToDictionary throws if two items share an id.
        var map = _source.Items.ToDictionary(
            item => item.Id,
            item => new NavigationItemRow(this, CloneItem(item)),
            StringComparer.Ordinal);
        // A single global sort by Order also sets the order within each parent, because children
        // are appended in the sequence they are visited.
        foreach (var row in map.Values.OrderBy(row => row.Model.Order))
        {
            // An item whose ParentId is null or names no existing item becomes a root.
            if (row.Model.ParentId is not null && map.TryGetValue(row.Model.ParentId, out var parent))
            {
                row.Parent = parent;
                parent.Children.Add(row);
            }
            else RootItems.Add(row);
        }
    }

    private void Tree_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> eventArgs)
        => SelectedItem = eventArgs.NewValue as NavigationItemRow;

    private void AddItem_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A new item goes inside the selected row when that row is a Section. Otherwise it becomes
        // a sibling of the selection, or a root when nothing is selected.
        var parent = SelectedItem?.Kind == NavigationItemKind.Section ? SelectedItem : SelectedItem?.Parent;
        var item = new NavigationItemDefinition(
            StableId.New("nav_item", Flatten(RootItems).Select(item => item.Model.Id)),
            LocalizationService.Get("NewNavigationItemName"),
            NavigationItemKind.Section) { ParentId = parent?.Model.Id };
        var row = new NavigationItemRow(this, item) { Parent = parent };
        (parent?.Children ?? RootItems).Add(row);
        // The parent is expanded so the new row is visible when it is selected.
        if (parent is not null) parent.IsExpanded = true;
        SelectedItem = row;
        SelectRow(row);
        StatusText = string.Empty;
    }
    private void DeleteItem_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (SelectedItem is not { } selected) return;
        (selected.Parent?.Children ?? RootItems).Remove(selected);
        SelectedItem = null;
    }
    private void MoveUp_Click(object sender, RoutedEventArgs eventArgs) => MoveSelected(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs eventArgs) => MoveSelected(1);

    /// <summary>
    /// Moves the selection within its own sibling list. The index is clamped, so moving the first
    /// row up is a no-op: index 0 plus -1 clamps to 0.
    /// </summary>
    private void MoveSelected(int delta)
    {
        if (SelectedItem is not { } selected) return;
        var siblings = selected.Parent?.Children ?? RootItems;
        var oldIndex = siblings.IndexOf(selected);
        var newIndex = Math.Clamp(oldIndex + delta, 0, siblings.Count - 1);
        if (newIndex != oldIndex) siblings.Move(oldIndex, newIndex);
    }
    private void Indent_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (SelectedItem is not { } selected) return;
        var siblings = selected.Parent?.Children ?? RootItems;
        var oldIndex = siblings.IndexOf(selected);
        // A row can be indented only under the sibling directly above it, and only if that sibling
        // is a Section. The row is appended as that section's last child.
        if (oldIndex <= 0 || siblings[oldIndex - 1] is not { Kind: NavigationItemKind.Section } newParent) return;
        siblings.Remove(selected);
        selected.Parent = newParent; selected.Model.ParentId = newParent.Model.Id;
        newParent.Children.Add(selected); newParent.IsExpanded = true;
    }
    private void Outdent_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Only a row that has a parent can be outdented.
        if (SelectedItem is not { Parent: { } parent } selected) return;
        var oldParent = parent.Children;
        var newParent = parent.Parent?.Children ?? RootItems;
        // The former parent's index is read before anything is removed, so the row can be placed
        // just after it. Example: a parent at index 2 among the roots puts the row at index 3.
        var oldIndex = newParent.IndexOf(parent);
        oldParent.Remove(selected);
        selected.Parent = parent.Parent; selected.Model.ParentId = parent.Parent?.Model.Id;
        // Math.Min keeps the insert position within the list's bounds.
        newParent.Insert(Math.Min(oldIndex + 1, newParent.Count), selected);
    }
    private void Kind_Changed(object sender, SelectionChangedEventArgs eventArgs)
    {
        if (SelectedItem is not { } selected) return;
        // A row that is no longer a Section cannot keep children. They are lifted to the row's own
        // level and placed right after it in their original order, with insertAt advancing once
        // per child.
        if (selected.Kind != NavigationItemKind.Section && selected.Children.Count > 0)
        {
            var siblings = selected.Parent?.Children ?? RootItems;
            var insertAt = siblings.IndexOf(selected) + 1;
            foreach (var child in selected.Children.ToArray())
            {
                selected.Children.Remove(child);
                child.Parent = selected.Parent;
                child.Model.ParentId = selected.Parent?.Model.Id;
                siblings.Insert(Math.Min(insertAt++, siblings.Count), child);
            }
        }
        // The compatibility check uses AvailableTargets, which is computed from SelectedItem, the
        // same row as selected here. A target that no longer fits the new kind is cleared.
        if (!IsTargetCompatible(selected.Kind, selected.Target))
            selected.Target = string.Empty;
        OnPropertyChanged(nameof(AvailableTargets));
    }
    private void Apply_Click(object sender, RoutedEventArgs eventArgs)
    {
        var rows = Flatten(RootItems).ToArray();
        // The menu id and name must not be blank, no item id may be blank, and no two item ids may
        // be equal after trimming (compared ordinally).
        if (string.IsNullOrWhiteSpace(IdBox.Text) || string.IsNullOrWhiteSpace(NameBox.Text) || rows.Any(row => string.IsNullOrWhiteSpace(row.Model.Id)) || rows.GroupBy(row => row.Model.Id.Trim(), StringComparer.Ordinal).Any(group => group.Count() > 1))
        { StatusText = LocalizationService.Get("NavigationEditorInvalid"); return; }
        foreach (var row in rows)
        {
            // Screen, Popup, Action and ExternalLink rows require a non-blank target. On the first
            // failing row the dialog shows a message, selects that row and stays open.
            if (row.Kind is NavigationItemKind.Screen or NavigationItemKind.Popup or NavigationItemKind.Action or NavigationItemKind.ExternalLink && string.IsNullOrWhiteSpace(row.Target))
            { StatusText = LocalizationService.Get("NavigationTargetRequired", row.Name); SelectRow(row); return; }
            // For Screen and Popup rows, a mismatch is reported only when the id matches a known
            // target whose screen kind is not allowed for the row's kind.
            if (row.Kind == NavigationItemKind.Screen && Targets.FirstOrDefault(target => target.Id == row.Target) is { } screenTarget && screenTarget.Kind != ScreenKind.Standard
                || row.Kind == NavigationItemKind.Popup && Targets.FirstOrDefault(target => target.Id == row.Target) is { Kind: not (ScreenKind.Popup or ScreenKind.Common) })
            { StatusText = LocalizationService.Get("NavigationTargetTypeMismatch", row.Name); SelectRow(row); return; }
            // Action targets must equal a known action id ordinally. External links must parse as
            // an absolute URI.
            if (row.Kind == NavigationItemKind.Action && ActionTargets.All(target => !target.Id.Equals(row.Target, StringComparison.Ordinal))
                || row.Kind == NavigationItemKind.ExternalLink && !Uri.TryCreate(row.Target, UriKind.Absolute, out _))
            { StatusText = LocalizationService.Get("NavigationTargetTypeMismatch", row.Name); SelectRow(row); return; }
        }
        // Form values are trimmed. An enum box with no selection falls back to a fixed default.
        // Colors, border, radius, spacing and indent are copied unchanged from the clone, since
        // this dialog does not edit them.
        var result = new NavigationMenuDefinition(IdBox.Text.Trim(), NameBox.Text.Trim()) { Description = DescriptionBox.Text.Trim(), Orientation = OrientationBox.SelectedItem as NavigationOrientation? ?? NavigationOrientation.Vertical, Presentation = PresentationBox.SelectedItem as NavigationPresentation? ?? NavigationPresentation.Compact, SubmenuMode = SubmenuModeBox.SelectedItem as NavigationSubmenuMode? ?? NavigationSubmenuMode.Flyout, ShowIcons = ShowIconsBox.IsChecked == true, ShowBadges = ShowBadgesBox.IsChecked == true, ShowSearch = ShowSearchBox.IsChecked == true, ShowBackButton = ShowBackBox.IsChecked == true, ShowForwardButton = ShowForwardBox.IsChecked == true, ShowBreadcrumbs = ShowBreadcrumbsBox.IsChecked == true, BackgroundColor = _source.BackgroundColor, ItemColor = _source.ItemColor, HoverColor = _source.HoverColor, ActiveColor = _source.ActiveColor, TextColor = _source.TextColor, BorderColor = _source.BorderColor, BorderWidth = _source.BorderWidth, CornerRadius = _source.CornerRadius, ItemSpacing = _source.ItemSpacing, Indent = _source.Indent };
        AppendModels(result.Items, RootItems, null);
        ResultMenu = result; DialogResult = true;
    }

    /// <summary>
    /// Flattens the tree depth-first, so each parent comes before its children. Order restarts at 0
    /// in each sibling list, and ParentId is rebuilt from the tree's actual structure.
    /// </summary>
    private static void AppendModels(IList<NavigationItemDefinition> result, IEnumerable<NavigationItemRow> rows, string? parentId)
    {
        var order = 0;
        foreach (var row in rows)
        {
            var clone = CloneItem(row.Model);
            // The children below receive the trimmed id as their ParentId, which keeps the links
            // consistent after trimming.
            clone.Id = clone.Id.Trim(); clone.Name = clone.Name.Trim();
            clone.ParentId = parentId; clone.Order = order++;
            result.Add(clone);
            AppendModels(result, row.Children, clone.Id);
        }
    }

    /// <summary>
    /// Setting IsSelected on the row makes the tree view highlight it, in addition to updating
    /// SelectedItem.
    /// </summary>
    private void SelectRow(NavigationItemRow row)
    { SelectedItem = row; row.IsSelected = true; }
    /// <summary>
    /// Sections and separators must have no target. Screen and Popup targets must be in the
    /// filtered AvailableTargets list. Action targets must be known action ids, and links must be
    /// absolute URIs. Any other kind is never compatible.
    /// </summary>
    private bool IsTargetCompatible(NavigationItemKind kind, string target)
        => kind switch { NavigationItemKind.Section or NavigationItemKind.Separator => string.IsNullOrWhiteSpace(target), NavigationItemKind.Screen or NavigationItemKind.Popup => AvailableTargets.Any(option => option.Id.Equals(target, StringComparison.Ordinal)), NavigationItemKind.Action => ActionTargets.Any(option => option.Id.Equals(target, StringComparison.Ordinal)), NavigationItemKind.ExternalLink => Uri.TryCreate(target, UriKind.Absolute, out _), _ => false };

    /// <summary>
    /// Lazy depth-first walk that yields each row before its descendants.
    /// </summary>
    private static IEnumerable<NavigationItemRow> Flatten(IEnumerable<NavigationItemRow> rows)
    { foreach (var row in rows) { yield return row; foreach (var child in Flatten(row.Children)) yield return child; } }

    /// <summary>
    /// Copies the menu's scalar settings and clones each item one by one.
    /// </summary>
    private static NavigationMenuDefinition CloneMenu(NavigationMenuDefinition source)
    {
        var result = new NavigationMenuDefinition(source.Id, source.Name) { Description = source.Description, Orientation = source.Orientation, Presentation = source.Presentation, SubmenuMode = source.SubmenuMode, ShowIcons = source.ShowIcons, ShowBadges = source.ShowBadges, ShowSearch = source.ShowSearch, ShowBackButton = source.ShowBackButton, ShowForwardButton = source.ShowForwardButton, ShowBreadcrumbs = source.ShowBreadcrumbs, BackgroundColor = source.BackgroundColor, ItemColor = source.ItemColor, HoverColor = source.HoverColor, ActiveColor = source.ActiveColor, TextColor = source.TextColor, BorderColor = source.BorderColor, BorderWidth = source.BorderWidth, CornerRadius = source.CornerRadius, ItemSpacing = source.ItemSpacing, Indent = source.Indent };
        foreach (var item in source.Items) result.Items.Add(CloneItem(item));
        return result;
    }

    private static NavigationItemDefinition CloneItem(NavigationItemDefinition source)
    {
        return new NavigationItemDefinition(source.Id, source.Name, source.Kind) { Description = source.Description, ParentId = source.ParentId, Target = source.Target, IconAssetId = source.IconAssetId, BadgeSource = source.BadgeSource, VisibleExpression = source.VisibleExpression, EnabledExpression = source.EnabledExpression, Order = source.Order };
    }
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Tree-view wrapper around one cloned item. Its setters write directly into Model, and Parent
    /// and Children hold its place in the tree.
    /// </summary>
    public sealed class NavigationItemRow : INotifyPropertyChanged
    {
        private readonly NavigationEditorWindow _owner;
        private bool _isSelected;
        /// <summary>
        /// New rows start expanded, so a freshly built tree shows every level.
        /// </summary>
        private bool _isExpanded = true;
        public ObservableCollection<NavigationItemRow> Children { get; } = [];

        internal NavigationItemRow(NavigationEditorWindow owner, NavigationItemDefinition model)
        {
            _owner = owner;
            Model = model;
        }

        /// <summary>
        /// The item this row edits. Apply_Click copies it again rather than handing it out.
        /// </summary>
        internal NavigationItemDefinition Model { get; }

        public NavigationItemRow? Parent { get; set; }

        /// <summary>
        /// Renaming an id does not update the children's stored ParentId. AppendModels rebuilds
        /// those links from the tree at Apply time.
        /// </summary>
        public string Id { get => Model.Id; set { Model.Id = value ?? string.Empty; Changed(); } }

        public string Name { get => Model.Name; set { Model.Name = value ?? string.Empty; Changed(); } }

        public string Description { get => Model.Description; set { Model.Description = value ?? string.Empty; Changed(); } }

        public NavigationItemKind Kind { get => Model.Kind; set { Model.Kind = value; Changed(); } }

        public string Target { get => Model.Target; set { Model.Target = value ?? string.Empty; Changed(); } }

        public string IconAssetId { get => Model.IconAssetId; set { Model.IconAssetId = value ?? string.Empty; Changed(); } }

        public string BadgeSource { get => Model.BadgeSource; set { Model.BadgeSource = value ?? string.Empty; Changed(); } }

        public string VisibleExpression { get => Model.VisibleExpression; set { Model.VisibleExpression = value ?? string.Empty; Changed(); } }

        public string EnabledExpression { get => Model.EnabledExpression; set { Model.EnabledExpression = value ?? string.Empty; Changed(); } }

        /// <summary>
        /// Separators show a fixed rule line instead of a name.
        /// </summary>
        public string DisplayName => Kind == NavigationItemKind.Separator ? "────────" : Name;

        /// <summary>
        /// Shows the target editor only for kinds that need a target. The three properties below
        /// pick which editor is shown.
        /// </summary>
        public Visibility TargetVisibility => Kind is NavigationItemKind.Screen or NavigationItemKind.Popup or NavigationItemKind.Action or NavigationItemKind.ExternalLink ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ScreenTargetVisibility => Kind is NavigationItemKind.Screen or NavigationItemKind.Popup ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ActionTargetVisibility => Kind == NavigationItemKind.Action ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ExternalLinkTargetVisibility => Kind == NavigationItemKind.ExternalLink ? Visibility.Visible : Visibility.Collapsed;

        public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; Changed(); } }

        public bool IsSelected { get => _isSelected; set { _isSelected = value; Changed(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Any property change re-raises every derived property and the owner's AvailableTargets,
        /// because a change of Kind affects all of them.
        /// </summary>
        private void Changed([CallerMemberName] string? name = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetVisibility))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScreenTargetVisibility))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionTargetVisibility))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExternalLinkTargetVisibility))); _owner.OnPropertyChanged(nameof(AvailableTargets)); }
    }
}
