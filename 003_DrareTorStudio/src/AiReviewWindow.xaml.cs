/*
 * A window for deciding on a single change set through a ChangeSetReviewViewModel. Tab visibility
 * follows the view model's VisibleSections, both at construction and on each later change
 * notification. The handler is detached on Closed. A 960×520 screen preview renders on Loaded when
 * CanPreview is true, and again when the Screen tab is chosen while no image exists. Decided fires
 * only after an apply reaches Applied or a reject succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio;

public partial class AiReviewWindow : Window
{
    public AiReviewWindow(ChangeSetReviewViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        // Sets the tabs once at the start, because PropertyChanged reports only later changes.
        ShowOnly(viewModel.VisibleSections);
        viewModel.PropertyChanged += ReviewChanged;
        // Detaching on close stops the view model from holding a reference to this window and
        // updating tabs that no longer exist.
        Closed += (_, _) => viewModel.PropertyChanged -= ReviewChanged;
        Loaded += async (_, _) => await RenderPreviewIfNeededAsync();
    }

    public ChangeSetReviewViewModel ViewModel { get; }
    public event Action? Decided;

    void ReviewChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ChangeSetReviewViewModel.VisibleSections))
            ShowOnly(ViewModel.VisibleSections);
    }

    /// <summary>
    /// Each tab is visible only if its section is in the list; an empty list collapses all seven.
    /// </summary>
    void ShowOnly(IReadOnlyList<ReviewSection> sections)
    {
        ScreenTab.Visibility = sections.Contains(ReviewSection.Screen)
            ? Visibility.Visible : Visibility.Collapsed;
        TagsTab.Visibility = sections.Contains(ReviewSection.Tags)
            ? Visibility.Visible : Visibility.Collapsed;
        DevicesTab.Visibility = sections.Contains(ReviewSection.Devices)
            ? Visibility.Visible : Visibility.Collapsed;
        ConnectionsTab.Visibility = sections.Contains(ReviewSection.Connections)
            ? Visibility.Visible : Visibility.Collapsed;
        ComponentsTab.Visibility = sections.Contains(ReviewSection.Components)
            ? Visibility.Visible : Visibility.Collapsed;
        CommandsTab.Visibility = sections.Contains(ReviewSection.Commands)
            ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsTab.Visibility = sections.Contains(ReviewSection.Diagnostics)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    async Task RenderPreviewIfNeededAsync()
    {
        if (!ViewModel.CanPreview)
            return;
        await ViewModel.RenderPreviewAsync(960, 520);
    }

    async void Sections_SelectionChanged(
        object sender,
        SelectionChangedEventArgs eventArgs)
    {
        // SelectionChanged is a routed event and also bubbles up from selectors inside the tabs,
        // so only changes raised by the tab control itself count.
        if (!ReferenceEquals(eventArgs.OriginalSource, Sections))
            return;
        if (ReferenceEquals(Sections.SelectedItem, ScreenTab) &&
            !ViewModel.HasPreviewImage)
        {
            await ViewModel.RenderPreviewAsync(960, 520);
        }
    }

    async void Apply_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ViewModel.ApplyAsync();
        // Any state other than Applied after the apply leaves the window open and raises nothing.
        if (ViewModel.State == AgentChangeState.Applied)
            Decided?.Invoke();
    }

    void Reject_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (ViewModel.Reject())
            Decided?.Invoke();
    }

    void Close_Click(object sender, RoutedEventArgs eventArgs) => Close();

    /// <summary>
    /// Docks the window to the right edge of the work area and sets its owner; a null owner leaves
    /// it untouched. For example, with a work area 1920 wide and 1040 high and Width 600: Left =
    /// max(0, 1920 − 600 − 16) = 1304, Top = 24, Height = max(MinHeight, 992).
    /// </summary>
    public void DockTo(Window owner)
    {
        if (owner is null)
            return;
        var area = SystemParameters.WorkArea;
        Left = Math.Max(area.Left, area.Right - Width - 16);
        Top = area.Top + 24;
        Height = Math.Max(MinHeight, area.Height - 48);
        Owner = owner;
    }
}
