/*
 * Shows a workbook import preview as a grid of changes with a count per change kind, and lets the
 * user pick an import mode and a policy for missing items. The accept handler checks the preview
 * before it sets a true dialog result. Callers then read SelectedMode and SelectedMissingPolicy.
 */
using System.Windows;
using System.Windows.Controls;
using DrareTor.Studio.Services;

namespace DrareTor.Studio;

public partial class WorkbookImportPreviewWindow : Window
{
    private readonly DeviceWorkbookPreview _preview;

    public WorkbookImportPreviewWindow(DeviceWorkbookPreview preview)
    {
        _preview = preview;
        InitializeComponent();
        // Each change's usages are joined into one "; "-separated string, so the grid can show
        // them in a single column.
        ChangeGrid.ItemsSource = preview.Changes.Select(change => new ChangeRow(change.Kind, change.TagId, change.Summary, string.Join("; ", change.Usages))).ToArray();
        SummaryText.Text = LocalizationService.Get(
            "ImportPreviewSummary",
            preview.Count(WorkbookChangeKind.Add), preview.Count(WorkbookChangeKind.Edit), preview.Count(WorkbookChangeKind.Remove), preview.Count(WorkbookChangeKind.Reference));
    }

    /// <summary>
    /// AddOnlyBox wins over ReplaceBox, and with neither checked the mode is AddAndUpdate.
    /// </summary>
    public WorkbookImportMode SelectedMode => AddOnlyBox.IsChecked == true
        ? WorkbookImportMode.AddOnly
        : ReplaceBox.IsChecked == true ? WorkbookImportMode.ReplaceScope : WorkbookImportMode.AddAndUpdate;

    /// <summary>
    /// The selected item's Tag must parse as a policy name; no selection or an unparsable tag
    /// yields Keep.
    /// </summary>
    public WorkbookMissingPolicy SelectedMissingPolicy => MissingPolicyBox.SelectedItem is ComboBoxItem item
        && item.Tag is string tag
        && Enum.TryParse(tag, out WorkbookMissingPolicy policy) ? policy : WorkbookMissingPolicy.Keep;

    private void Accept_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!_preview.IsValid)
        {
            MessageBox.Show(string.Join(Environment.NewLine, _preview.Errors), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reference changes are accepted only in AddOnly mode; any other mode keeps the dialog
        // open.
        if (_preview.Count(WorkbookChangeKind.Reference) > 0 && SelectedMode != WorkbookImportMode.AddOnly)
        {
            MessageBox.Show(LocalizationService.Get("ImportConflictsBlocked"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }

    private sealed record ChangeRow(WorkbookChangeKind Kind, string TagId, string Summary, string UsagesText);
}
