/*
 * Opens modal editors and file dialogs owned by the given window. When the user cancels or the
 * target cannot be resolved, a method returns false or null and leaves the project alone;
 * otherwise it applies the result at once. Edits then register an undo and redo pair through
 * studio.RecordProjectChange. Screen and style edits capture snapshots before and after and
 * restore them, while list edits remember the item's slot and swap the old and new objects in
 * place. File operations catch only the listed I/O and format exceptions and report them in a
 * message box.
 */
using System.Windows;
using DrareTor.ProjectModel;
using DrareTor.Runtime.Core;
using DrareTor.Studio.Experimental;
using DrareTor.Studio.Services;
using DrareTor.Studio.ViewModels;
using Microsoft.Win32;

namespace DrareTor.Studio;

/// <summary>
/// Opens the Studio's editor dialogs and imports on the open project and carries their result into it as one undo step.
/// The shell calls these from its menu and the project tree (<see cref="EditTreeItem"/> for an item's "Properties").
/// </summary>
internal static class StudioEditorDialogs
{
    /// <summary>The editor that fits the tree item: screen, navigation menu, HMI variable(s), OPC UA tag, or name/description.</summary>
    public static bool EditTreeItem(Window owner, StudioViewModel studio, ProjectTreeItemViewModel item) => item.Role switch
    {
        ProjectTreeItemRole.Screen => EditScreen(owner, studio, item.ReferenceId),
        ProjectTreeItemRole.NavigationMenu => EditNavigationMenu(owner, studio, item.ReferenceId),
        ProjectTreeItemRole.HmiVariable => EditHmiVariable(owner, studio, item.ReferenceId),
        ProjectTreeItemRole.HmiVariablesFolder => QuickEditHmiVariables(owner, studio),
        ProjectTreeItemRole.Tag => EditOpcUaTag(owner, studio, item.ReferenceId),
        ProjectTreeItemRole.Device or ProjectTreeItemRole.Connection or ProjectTreeItemRole.UserFolder
            or ProjectTreeItemRole.Component or ProjectTreeItemRole.Faceplate => EditProjectItem(owner, studio, item.Role, item.ReferenceId),
        _ => false
    };

    /// <summary>Edits the properties of a screen (size, kind, popup options, parameters, background) in place.</summary>
    public static bool EditScreen(Window owner, StudioViewModel studio, string screenId)
    {
        // Only a screen with an open document can be edited; a screen id without a document
        // returns false.
        var document = studio.Documents.FirstOrDefault(candidate => candidate.ScreenId == screenId);
        if (document is null) return false;
        var dialog = new ScreenEditorWindow(document.Screen, studio.ProjectStyle) { Owner = owner };
        // The editor's result is a separate definition. It is copied field by field into
        // document.Screen, so the document keeps its own screen object.
        if (dialog.ShowDialog() != true || dialog.ResultScreen is not { } result) return false;

        // Snapshots are taken before the copy and after RefreshFromModel, so undo and redo restore
        // the whole source instead of reversing each property.
        var before = document.CaptureProjectHistorySource();
        CopyScreenProperties(result, document.Screen);
        document.RefreshFromModel();
        var after = document.CaptureProjectHistorySource();
        studio.RecordProjectChange(result.Name, () => document.RestoreSource(before), () => document.RestoreSource(after));
        return true;
    }

    /// <summary>Edits a navigation menu: its items, their targets (screens, popups, action groups) and its options.</summary>
    public static bool EditNavigationMenu(Window owner, StudioViewModel studio, string menuId)
    {
        var project = studio.Project;
        var menu = project.FindNavigationMenu(menuId);
        if (menu is null) return false;
        var targets = project.Screens.Select(screen => new NavigationTargetOption(screen.Id, screen.Name, screen.Kind));
        // Action targets are the handler groups of every screen that have a non-blank id. When
        // several groups share an id, only the first is offered, labelled by its name, or by its
        // id when the name is blank.
        var actions = project.Screens.SelectMany(screen => screen.EventHandlers).SelectMany(handler => handler.Groups)
            .Where(group => !string.IsNullOrWhiteSpace(group.Id))
            .DistinctBy(group => group.Id)
            .Select(group => new NavigationActionTargetOption(group.Id, string.IsNullOrWhiteSpace(group.Name) ? group.Id : group.Name));
        var dialog = new NavigationEditorWindow(menu, targets, actions) { Owner = owner };
        if (dialog.ShowDialog() != true || dialog.ResultMenu is not { } result) return false;

        // The menu is replaced by index, not by id, so undo and redo swap the same list slot even
        // when the editor changed the menu's id.
        var index = project.NavigationMenus.IndexOf(menu);
        var previousDefault = project.DefaultNavigationMenuId;
        void Redo()
        {
            project.NavigationMenus[index] = result;
            // The default follows the edited menu only if it pointed at it before. For example,
            // with default "main" and menu "main" renamed to "top", the default becomes "top", and
            // Undo restores "main".
            if (previousDefault == menu.Id) project.DefaultNavigationMenuId = result.Id;
        }
        void Undo()
        {
            project.NavigationMenus[index] = menu;
            project.DefaultNavigationMenuId = previousDefault;
        }
        // The edit is applied here once, and the same Redo and Undo functions are then recorded.
        Redo();
        studio.RecordProjectChange(result.Name, Undo, Redo);
        return true;
    }

    /// <summary>Edits one HMI variable (name, scope, screen, type, initial value, persistence).</summary>
    public static bool EditHmiVariable(Window owner, StudioViewModel studio, string variableId)
    {
        var variables = studio.HmiVariables;
        var variable = variables.FirstOrDefault(candidate => candidate.Id == variableId);
        if (variable is null) return false;
        var dialog = new HmiVariableEditorWindow(variable, ScreenOptions(studio)) { Owner = owner };
        if (dialog.ShowDialog() != true || dialog.Result is not { } result) return false;
        // The list is rebuilt with the edited variable at its old position, so this edit goes
        // through the same list-level apply and undo as the quick-edit grid.
        ApplyVariables(studio, variables, variables.Select(candidate => candidate.Id == variableId ? result : candidate).ToArray(), result.Name);
        return true;
    }

    /// <summary>Edits all HMI variables in one grid, with their online values while the Studio is online.</summary>
    public static bool QuickEditHmiVariables(Window owner, StudioViewModel studio)
    {
        var variables = studio.HmiVariables;
        // Online states are passed as a function, so the grid reads them whenever it calls it
        // rather than keeping one copy taken when it opened.
        var dialog = new HmiVariableQuickEditWindow(variables, ScreenOptions(studio), () => studio.OnlineVariableStates) { Owner = owner };
        if (dialog.ShowDialog() != true || dialog.Result is not { } result) return false;
        ApplyVariables(studio, variables, result, LocalizationService.Get("TreeHmiVariables"));
        return true;
    }

    /// <summary>Edits the engineering workspace bounds of the selected screen (Reset clears them).</summary>
    public static void EditWorkspaceBounds(Window owner, StudioViewModel studio)
    {
        if (studio.SelectedDocument is not { } document) return;
        var screen = document.Screen;
        // A screen without stored bounds starts from its design area at the origin; for example, a
        // 1280×800 screen opens with (0, 0, 1280, 800). Whatever the window passes back, including
        // null, is stored as the workspace bounds.
        new EngineeringBoundsWindow(owner, screen.EditorWorkspace.Bounds ?? new ScreenWorkspaceBounds(0, 0, screen.DesignWidth, screen.DesignHeight),
            bounds => EditWorkspace(document, LocalizationService.Get("EngineeringBoundsTitle"), workspace => workspace.Bounds = bounds!)).ShowDialog();
    }

    /// <summary>Edits the engineering guides of the selected screen.</summary>
    public static void EditWorkspaceGuides(Window owner, StudioViewModel studio)
    {
        if (studio.SelectedDocument is not { } document) return;
        // The guides are handed over as a copy. On apply, the workspace list is cleared and
        // refilled, so the window's set replaces it as one undo step.
        new EngineeringGuidesWindow(owner, document.Screen.EditorWorkspace.Guides.ToArray(), null,
            guides => EditWorkspace(document, LocalizationService.Get("EngineeringGuidesTitle"), workspace =>
            {
                workspace.Guides.Clear();
                foreach (var guide in guides) workspace.Guides.Add(guide);
            })).ShowDialog();
    }

    /// <summary>Builds a condition expression (source, operator, value) over the project's tags and HMI variables.</summary>
    public static string? EditCondition(Window owner, StudioViewModel studio, string condition)
    {
        // A tag with a blank name is listed by its id, and HMI variables are listed by name. Tags
        // come first, then variables.
        var sources = studio.ProjectTags.Select(tag => new HmiActionTargetOption(tag.Id, string.IsNullOrWhiteSpace(tag.Name) ? tag.Id : tag.Name))
            .Concat(studio.HmiVariables.Select(variable => new HmiActionTargetOption(variable.Id, variable.Name)));
        var dialog = new HmiConditionEditorWindow(condition, sources) { Owner = owner };
        // Cancelling returns null; otherwise the dialog's result is returned as is.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    /// <summary>Edits an OPC UA tag of a device's connection, or adds one when <paramref name="tagId"/> is null.</summary>
    public static bool EditOpcUaTag(Window owner, StudioViewModel studio, string? tagId, string? deviceId = null)
    {
        var project = studio.Project;
        var existing = tagId is null ? null : project.FindTag(tagId);
        // With a tag id, only an existing OPC UA tag is editable; a missing tag or a tag of
        // another protocol returns false. With a null id, a new tag is added for deviceId.
        if (tagId is not null && existing is not { Protocol: TagProtocol.OpcUa }) return false;
        // An existing tag's own device and connection take precedence over the arguments, and a
        // new tag uses the device's connection. If either cannot be resolved, the method returns
        // false.
        var device = project.FindDevice(existing?.DeviceId ?? deviceId ?? string.Empty);
        var connection = device is null ? null : project.FindConnection(existing?.ConnectionId ?? device.ConnectionId ?? string.Empty);
        if (device is null || connection is null) return false;
        var dialog = new OpcUaTagEditorWindow(studio, device, connection, existing) { Owner = owner };
        if (dialog.ShowDialog() != true || dialog.ResultTag is not { } result) return false;

        // An index of -1 marks an added tag: Redo appends it and Undo removes it. Otherwise the
        // old and new tags are swapped in the same slot.
        var index = existing is null ? -1 : project.Tags.IndexOf(existing);
        void Redo() { if (index < 0) project.Tags.Add(result); else project.Tags[index] = result; }
        void Undo() { if (index < 0) project.Tags.Remove(result); else project.Tags[index] = existing!; }
        Redo();
        studio.RecordProjectChange(result.Name, Undo, Redo);
        return true;
    }

    /// <summary>Renames a device, connection, folder, component or faceplate (and sets its description where it has one).</summary>
    public static bool EditProjectItem(Window owner, StudioViewModel studio, ProjectTreeItemRole role, string id)
    {
        // Each supported role yields its current name, a description (null for roles without one)
        // and a setter. An unknown id or role yields null, and the method returns false.
        var project = studio.Project;
        (string Name, string? Description, Action<string, string> Set)? item = role switch
        {
            ProjectTreeItemRole.Device when project.FindDevice(id) is { } device => (device.Name, null, (name, _) => device.Name = name),
            ProjectTreeItemRole.Connection when project.FindConnection(id) is { } connection => (connection.Name, null, (name, _) => connection.Name = name),
            ProjectTreeItemRole.UserFolder when project.FindFolder(id) is { } folder => (folder.Name, null, (name, _) => folder.Name = name),
            ProjectTreeItemRole.Component when project.FindComponent(id) is { } component =>
                (component.Name, component.Description, (name, description) => { component.Name = name; component.Description = description; }),
            ProjectTreeItemRole.Faceplate when project.FindFaceplate(id) is { } faceplate =>
                (faceplate.Name, faceplate.Description, (name, description) => { faceplate.Name = name; faceplate.Description = description; }),
            _ => null
        };
        if (item is not { } found) return false;
        // The id is shown but cannot be changed. Roles without a description show an empty one.
        var dialog = new ProjectItemEditorWindow(role.ToString(), id, found.Name, found.Description ?? string.Empty, idEditable: false) { Owner = owner };
        if (dialog.ShowDialog() != true) return false;

        var name = dialog.ItemName;
        // The dialog's description is only taken for components and faceplates; other roles pass
        // an empty string, which their setters ignore.
        var description = found.Description is null ? string.Empty : dialog.ItemDescription;
        found.Set(name, description);
        // The undo closure reads the name and description captured in found before the edit, so it
        // restores the old values even though the objects have changed since.
        studio.RecordProjectChange(name, () => found.Set(found.Name, found.Description ?? string.Empty), () => found.Set(name, description));
        return true;
    }

    /// <summary>Imports a device workbook (.xlsx) for <paramref name="deviceId"/> (or the device its Device sheet names) after a preview.</summary>
    public static bool ImportDeviceWorkbook(Window owner, StudioViewModel studio, string? deviceId)
    {
        var file = new OpenFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", CheckFileExists = true };
        if (file.ShowDialog(owner) != true) return false;
        DeviceWorkbookPreview preview;
        try
        {
            // Preview builds the planned import. The project is changed only by Apply, after the
            // user confirms the preview window; any exception type not listed propagates.
            preview = DeviceWorkbookService.Preview(studio.Project, file.FileName, deviceId);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or FormatException
            or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
        {
            MessageBox.Show(owner, exception.Message, file.FileName, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        var dialog = new WorkbookImportPreviewWindow(preview) { Owner = owner };
        if (dialog.ShowDialog() != true) return false;

        // Apply performs the import with the chosen mode and missing-item policy and returns its
        // own undo and redo actions. These are recorded under the workbook's file name.
        var (undo, redo) = DeviceWorkbookService.Apply(studio.Project, preview, dialog.SelectedMode, dialog.SelectedMissingPolicy);
        studio.RecordProjectChange(Path.GetFileName(preview.FilePath), undo, redo);
        return true;
    }

    /// <summary>Takes chosen style settings and palette colours from another project's project.xml after a preview.</summary>
    public static bool ImportProjectStyle(Window owner, StudioViewModel studio)
    {
        var file = new OpenFileDialog { Filter = "DrareTor project (project.xml)|project.xml|XML (*.xml)|*.xml", CheckFileExists = true };
        if (file.ShowDialog(owner) != true) return false;
        ProjectStyleProfile incoming;
        try
        {
            // Only read failures are caught and shown; any other exception from loading
            // propagates.
            incoming = ProjectStyleImportService.Load(file.FileName);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, exception.Message, file.FileName, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        var style = studio.ProjectStyle;
        // The preview lists the differences between the current style and the incoming one, and
        // the user's selected keys and the Replace choice drive Apply.
        var dialog = new ProjectStyleImportPreviewWindow(ProjectStyleImportService.Compare(style, incoming)) { Owner = owner };
        if (dialog.ShowDialog() != true) return false;

        // The style is changed in place, so clones taken before and after are copied back into the
        // same object on undo and redo. Holders of ProjectStyle therefore keep one instance.
        var before = style.Clone();
        ProjectStyleImportService.Apply(style, incoming, dialog.SelectedKeys, dialog.Replace);
        var after = style.Clone();
        studio.RecordProjectChange(Path.GetFileName(file.FileName), () => before.CopyTo(style), () => after.CopyTo(style));
        return true;
    }

    /// <summary>Writes the project's tags to a CSV file.</summary>
    public static bool ExportTagsCsv(Window owner, StudioViewModel studio)
    {
        var file = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "tags.csv" };
        if (file.ShowDialog(owner) != true) return false;
        try
        {
            // Exporting does not change the project, so no undo step is recorded.
            File.WriteAllText(file.FileName, TagCsvService.Serialize(studio.Project.Tags));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, exception.Message, file.FileName, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        return true;
    }

    /// <summary>Reads tags from a CSV file: new ids are added, known ids replaced; a malformed row is reported and nothing changes.</summary>
    public static bool ImportTagsCsv(Window owner, StudioViewModel studio)
    {
        var file = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv", CheckFileExists = true };
        if (file.ShowDialog(owner) != true) return false;
        string text;
        try
        {
            text = File.ReadAllText(file.FileName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, exception.Message, file.FileName, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        // All parse errors are shown together in one warning, and the tag list is left untouched.
        var result = TagCsvService.Parse(text);
        if (!result.IsSuccess)
        {
            MessageBox.Show(owner, string.Join(Environment.NewLine, result.Errors), file.FileName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        var tags = studio.Project.Tags;
        var before = tags.ToArray();
        // Existing tags whose id is not in the file are kept, then every imported tag is appended.
        // For example, existing A, B, C and a file with B, D gives A, C, B, D, so replaced tags
        // move to the end.
        var after = before.Where(tag => result.Tags.All(incoming => incoming.Id != tag.Id)).Concat(result.Tags).ToArray();
        // Fill clears and refills the same collection instead of assigning a new one, so the
        // project keeps its list instance.
        void Fill(IEnumerable<TagDefinition> items) { tags.Clear(); foreach (var tag in items) tags.Add(tag); }
        Fill(after);
        studio.RecordProjectChange(Path.GetFileName(file.FileName), () => Fill(before), () => Fill(after));
        return true;
    }

    /// <summary>Reads a Modbus TCP tag once from its device (the tag editor's "Read" button).</summary>
    public static async Task<RuntimeTagProbeResult> ReadTagOnceAsync(StudioViewModel studio, TagDefinition tag, CancellationToken cancellationToken)
    {
        // A new session is created for each read and disposed by await using once the read
        // completes, fails or is cancelled.
        await using var session = new StudioModbusReadSession();
        return await session.ReadAsync(StudioModbusReadSession.CreateDescriptor(tag, studio.ProjectDevices, studio.ProjectConnections), cancellationToken);
    }

    /// <summary>Tries a TCP connection to a connection's device (the connection's "Test" command) and shows the outcome.</summary>
    public static async Task<ConnectionDiagnosticResult> TestConnectionAsync(Window owner, StudioViewModel studio, string connectionId, CancellationToken cancellationToken = default)
    {
        // An unknown id yields null, which is still handed to the diagnostic service. The message
        // box then uses the id as its caption.
        var connection = studio.Project.Connections.FirstOrDefault(candidate => candidate.Id == connectionId);
        var result = await ConnectionDiagnosticService.TestAsync(connection, cancellationToken);
        MessageBox.Show(owner, result.Message, connection?.Name ?? connectionId, MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        return result;
    }

    /// <summary>
    /// Id and name pairs of every project screen, offered as the screen choice in the variable
    /// editors.
    /// </summary>
    private static HmiScreenOption[] ScreenOptions(StudioViewModel studio) =>
        studio.Project.Screens.Select(screen => new HmiScreenOption(screen.Id, screen.Name)).ToArray();

    private static void ApplyVariables(StudioViewModel studio, IReadOnlyList<HmiVariableDefinition> before, IReadOnlyList<HmiVariableDefinition> after, string description)
    {
        // Undo and redo reapply whole lists, so before must be the list read before the dialog
        // opened.
        studio.ApplyHmiVariables(after);
        studio.RecordProjectChange(description, () => studio.ApplyHmiVariables(before), () => studio.ApplyHmiVariables(after));
    }

    // One undo step on the screen's source; refused (the window stays open) while the screen's XML has unapplied changes.
    private static string? EditWorkspace(DocumentViewModel document, string description, Action<ScreenEditorWorkspace> edit) =>
        document.Edit(description, screen => edit(screen.EditorWorkspace)) || document.CanModifyAcceptedModel ? null : LocalizationService.Get("XmlDraftConflict");

    /// <summary>
    /// Copies the editable screen properties onto the target. Popup options are copied field by
    /// field into the target's existing options object, and parameters are replaced by clearing and
    /// refilling, so the target keeps its own PopupOptions and Parameters instances.
    /// </summary>
    private static void CopyScreenProperties(ScreenDefinition source, ScreenDefinition target)
    {
        target.Name = source.Name;
        target.Description = source.Description;
        target.Kind = source.Kind;
        target.DesignWidth = source.DesignWidth;
        target.DesignHeight = source.DesignHeight;
        target.GridSize = source.GridSize;
        target.BackgroundColor = source.BackgroundColor;
        target.GradientStart = source.GradientStart;
        target.GradientEnd = source.GradientEnd;
        target.GradientAngle = source.GradientAngle;
        target.BorderColor = source.BorderColor;
        target.BorderWidth = source.BorderWidth;
        target.CornerRadius = source.CornerRadius;
        var options = target.PopupOptions;
        var incoming = source.PopupOptions;
        options.Title = incoming.Title;
        options.Modal = incoming.Modal;
        options.Draggable = incoming.Draggable;
        options.Resizable = incoming.Resizable;
        options.ShowCloseButton = incoming.ShowCloseButton;
        options.CloseOnEscape = incoming.CloseOnEscape;
        options.CloseOnOutsideClick = incoming.CloseOnOutsideClick;
        options.CloseOnNavigate = incoming.CloseOnNavigate;
        options.AllowMultipleInstances = incoming.AllowMultipleInstances;
        options.Position = incoming.Position;
        options.InitialX = incoming.InitialX;
        options.InitialY = incoming.InitialY;
        options.MinWidth = incoming.MinWidth;
        options.MinHeight = incoming.MinHeight;
        options.MaxWidth = incoming.MaxWidth;
        options.MaxHeight = incoming.MaxHeight;
        options.OverlayColor = incoming.OverlayColor;
        options.OverlayOpacity = incoming.OverlayOpacity;
        // The parameter list is replaced as a whole, so removed parameters disappear and the order
        // follows the source.
        target.Parameters.Clear();
        foreach (var parameter in source.Parameters) target.Parameters.Add(parameter);
    }
}
