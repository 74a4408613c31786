/*
 * A dialog that lists incoming style changes, each wrapped in a StyleChangeRow bound to
 * ChangesGrid, where the user ticks which ones to apply. After the dialog returns true, callers
 * read SelectedKeys and Replace. Apply refuses to close while no row is selected.
 */
using DrareTor.Studio.Services;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace DrareTor.Studio;

public partial class ProjectStyleImportPreviewWindow : Window
{
    private readonly StyleChangeRow[] _rows;

    public ProjectStyleImportPreviewWindow(IEnumerable<ProjectStyleChange> changes)
    {
        InitializeComponent();
        // The rows are built once, so the grid and SelectedKeys work on the same objects. Each row
        // copies its change's values and starts with its IsSelected, but ticking a row never
        // writes back to the ProjectStyleChange.
        _rows = changes.Select(change => new StyleChangeRow(change)).ToArray();
        ChangesGrid.ItemsSource = _rows;
    }

    /// <summary>
    /// This is recomputed from the rows on every read, so it always reflects the current ticks.
    /// </summary>
    public IReadOnlyList<string> SelectedKeys => _rows.Where(row => row.IsSelected).Select(row => row.Key).ToArray();

    /// <summary>
    /// IsChecked is a nullable bool, so an indeterminate (null) state counts as false.
    /// </summary>
    public bool Replace => ReplaceCheckBox.IsChecked == true;

    private void Apply_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (SelectedKeys.Count == 0)
        {
            MessageBox.Show(LocalizationService.Get("StyleImportNothingSelected"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }

    private sealed class StyleChangeRow(ProjectStyleChange change) : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected = change.IsSelected;

        public string Key { get; } = change.Key;
        public string CurrentValue { get; } = change.CurrentValue;
        public string IncomingValue { get; } = change.IncomingValue;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // No event is raised when the value does not change, which avoids redundant grid
                // updates.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
