/*
 * A WPF window for reviewing agent changes and managing the external AI connection, driven by an
 * AgentReviewViewModel and its Connection object. While the window is open, a two-second
 * dispatcher timer refreshes only the connection status. The timer starts on Loaded, after a first
 * full refresh, and stops on Closed. Review buttons call the view model directly. Connection
 * buttons go through RunAsync, which shows any failure other than cancellation in a warning box.
 * Revoking access first asks for confirmation through a delegate that can be replaced.
 */
using System.Windows;
using System.Windows.Threading;
using DrareTor.Studio.ViewModels;
using DrareTor.Studio.Services;

namespace DrareTor.Studio;

public partial class AgentReviewWindow : Window
{
    /// <summary>
    /// Polling period for the connection status, and also the delay before the first tick after
    /// Loaded.
    /// </summary>
    static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);
    readonly DispatcherTimer _refreshTimer;

    public AgentReviewWindow(AgentReviewViewModel viewModel)
    {
        // The null check runs before InitializeComponent, so a missing view model fails before any
        // XAML is loaded.
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = viewModel;
        _refreshTimer = new DispatcherTimer
        {
            Interval = RefreshInterval
        };
        // DispatcherTimer raises Tick on the UI thread, so Connection.Refresh runs there and can
        // update bound properties directly.
        _refreshTimer.Tick += (_, _) => ViewModel.Connection.Refresh();
        // Both refreshes run before the timer starts, so the window shows current state at once
        // and the first poll comes two seconds later.
        Loaded += (_, _) =>
        {
            ViewModel.Refresh();
            ViewModel.Connection.Refresh();
            _refreshTimer.Start();
        };
        // Stopping here keeps the running timer from calling into the view model after the window
        // is gone.
        Closed += (_, _) => _refreshTimer.Stop();
    }

    public AgentReviewViewModel ViewModel { get; }

    /// <summary>
    /// Internal and settable so the prompt can be swapped out. The default dialog preselects No and
    /// returns true only when the user picks Yes.
    /// </summary>
    internal Func<bool> ConfirmRevocation { get; set; } = () =>
        MessageBox.Show(
            LocalizationService.Get("ExternalAiRevokeConfirm"),
            LocalizationService.Get("ExternalAiRevokeConfirmTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// These review actions call the view model directly and do not use RunAsync's error dialog.
    /// </summary>
    void Refresh_Click(object sender, RoutedEventArgs eventArgs) => ViewModel.Refresh();
    async void Validate_Click(object sender, RoutedEventArgs eventArgs) => await ViewModel.ValidateAsync();
    async void Apply_Click(object sender, RoutedEventArgs eventArgs) => await ViewModel.ApplyAsync();
    void Reject_Click(object sender, RoutedEventArgs eventArgs) => ViewModel.Reject();
    async void Revert_Click(object sender, RoutedEventArgs eventArgs) => await ViewModel.RevertAsync();

    async void ConfigureCodex_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.ConfigureAsync);

    async void PrepareWorkspace_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.PrepareWorkspaceAsync);

    async void RepairConnector_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.RepairConnectorAsync);

    async void ReloadConnector_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.ReloadConnectorAsync);

    async void OpenApplication_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.OpenApplicationAsync);

    async void OpenProject_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.OpenProjectAsync);

    async void CreateSession_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.CreateSessionAsync);

    async void ConfigureClient_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.ConfigureClientAsync);

    async void CheckConnection_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.CheckConnectionAsync);

    async void LaunchCodex_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.LaunchAsync);

    async void Reconnect_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.ReconnectAsync);

    async void SelectStudio_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.SelectInstanceAsync);

    async void EnableAccess_Click(object sender, RoutedEventArgs eventArgs)
        => await RunAsync(ViewModel.Connection.EnableAsync);

    void ToggleTechnical_Click(object sender, RoutedEventArgs eventArgs)
        => ViewModel.Connection.ToggleTechnicalDetails();

    /// <summary>
    /// If the user declines confirmation, the handler returns and RevokeAsync is never called.
    /// </summary>
    async void RevokeAccess_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!ConfirmRevocation())
            return;
        await RunAsync(ViewModel.Connection.RevokeAsync);
    }

    /// <summary>
    /// Awaits the given view-model operation. Any exception other than OperationCanceledException
    /// is shown as its message in a warning box owned by this window. Cancellations are not caught
    /// here.
    /// </summary>
    async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            MessageBox.Show(this, exception.Message,
                DrareTor.Studio.Services.LocalizationService.Get("ExternalAiTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
