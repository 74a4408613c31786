/*
 * A window listing AI activity in three tab sections: Active at index 0, Pending at 1 and History
 * at 2. It does not open reviews itself. Double-clicking a list item, or asking for changes,
 * raises ReviewRequested for the owner to handle. Settings and attention actions go to the
 * callback passed in at construction and to the OpenAttentionAction event.
 */
using System.Windows;
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.ViewModels;
using DrareTor.Studio.Services.Ai;

namespace DrareTor.Studio;

public partial class AiActivityWindow : Window
{
    readonly Action _openSettings;

    public AiActivityWindow(AiActivityViewModel viewModel, Action openSettings)
    {
        InitializeComponent();
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _openSettings = openSettings ?? throw new ArgumentNullException(nameof(openSettings));
        DataContext = viewModel;
        // The view model is loaded in the constructor, so the lists hold data before the window is
        // first shown.
        viewModel.Refresh();
    }

    public AiActivityViewModel ViewModel { get; }

    public event Action<ChangeSetReview>? ReviewRequested;
    public event Action? OpenAttentionAction;

    /// <summary>
    /// Pending maps to 1 and History to 2. Active, and any other value, falls back to tab 0.
    /// </summary>
    public void SelectSection(AiActivitySection section)
    {
        Sections.SelectedIndex = section switch
        {
            AiActivitySection.Pending => 1,
            AiActivitySection.History => 2,
            _ => 0
        };
    }

    /// <summary>
    /// The inverse mapping: any index other than 1 or 2, including -1 when no tab is selected,
    /// reads as Active.
    /// </summary>
    public AiActivitySection SelectedSection => Sections.SelectedIndex switch
    {
        1 => AiActivitySection.Pending,
        2 => AiActivitySection.History,
        _ => AiActivitySection.Active
    };

    void WorkList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs eventArgs)
    {
        // Only a ListBox whose selected item is a ChangeSetReview raises the event; every other
        // sender or selection is ignored.
        if (sender is System.Windows.Controls.ListBox list &&
            list.SelectedItem is ChangeSetReview review)
        {
            ReviewRequested?.Invoke(review);
        }
    }

    void OpenChanges_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Opens only the first pending review. An empty Pending list does nothing.
        var first = ViewModel.Pending.FirstOrDefault();
        if (first is not null)
            ReviewRequested?.Invoke(first);
    }

    void Attention_Click(object sender, RoutedEventArgs eventArgs) => OpenAttentionAction?.Invoke();
    void Settings_Click(object sender, RoutedEventArgs eventArgs) => _openSettings();
}
