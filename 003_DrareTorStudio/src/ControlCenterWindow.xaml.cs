/*
 * Hosts the Control Center for a project's runtime targets, with its view model as the data
 * context. Toolbar clicks forward to the view model, and the view model's requests come back as
 * this window's own events. The static Open builds the view model and services, handles those
 * events by showing the Add Node dialog or a diagnostics message box, and then shows the window.
 * Handlers added to the view model in the constructor are removed when the window closes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio;

public partial class ControlCenterWindow : Window
{
    public ControlCenterWindow(ControlCenterViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = viewModel;
        ViewModel.OpenUrlRequested += OnOpenUrlRequested;
        ViewModel.DiagnosticsRequested += OnDiagnosticsRequested;
        ViewModel.AddNodeRequested += OnAddNodeRequested;
        ViewModel.PrepareNodeRequested += OnPrepareNodeRequested;
        // The first refresh runs once the window has loaded, so the node list is filled without a
        // Refresh click.
        Loaded += async (_, _) => await ViewModel.RefreshAsync();
        // Detaching here stops the view model from raising requests into a window that has already
        // closed.
        Closed += (_, _) =>
        {
            ViewModel.OpenUrlRequested -= OnOpenUrlRequested;
            ViewModel.DiagnosticsRequested -= OnDiagnosticsRequested;
            ViewModel.AddNodeRequested -= OnAddNodeRequested;
            ViewModel.PrepareNodeRequested -= OnPrepareNodeRequested;
        };
    }

    /// <summary>
    /// Opens the Control Center over the project's runtime targets and hosts its dialogs: Add Node and
    /// Prepare Node open the <see cref="AddNodeWindow"/>, Diagnostics shows the node's diagnostics and Agent log.
    /// </summary>
    /// <param name="addTarget">Adds a new target to the project; returns an error text, or null when it was added.</param>
    public static ControlCenterWindow Open(
        Window? owner,
        IControlCenterActions actions,
        IRuntimeManagementClient client,
        IRuntimeSecretStore secrets,
        Func<IReadOnlyList<RuntimeTargetDefinition>> targets,
        Func<RuntimeTargetDefinition, string?> addTarget,
        Func<string?>? projectId = null)
    {
        // One observation store is shared by the Control Center service and every Add Node dialog
        // opened from this window, so what a dialog records is visible to the list.
        var observations = NodeObservationStore.Default();
        var bootstrap = new NodeBootstrapService(new RuntimeSshBootstrapService(secrets), secrets);
        var window = new ControlCenterWindow(new ControlCenterViewModel(new ControlCenterService(client, observations, projectId), actions, targets))
        {
            Owner = owner
        };
        // Returns null without calling addTarget when the target is already in the project list,
        // so preparing an existing node does not add it a second time.
        string? AddOrKeep(RuntimeTargetDefinition target) => targets().Contains(target) ? null : addTarget(target);

        // The dialog is modal, and the list refreshes after it closes whatever the user did in it.
        async void ShowAddNode(RuntimeTargetDefinition? existing)
        {
            var dialog = new AddNodeWindow(new AddNodeViewModel(bootstrap, AddOrKeep, observations, existing)) { Owner = window };
            dialog.ShowDialog();
            await window.ViewModel.RefreshAfterNodeChangeAsync();
        }

        window.AddNodeRequested += (_, _) => ShowAddNode(null);
        window.PrepareNodeRequested += (_, target) => ShowAddNode(target);
        // Asks for 40 log lines. Only the four listed exception types become a one-line log
        // message; any other exception is not caught here.
        window.DiagnosticsRequested += async (_, target) =>
        {
            // The selection is read before the await, so the summary belongs to the node that was
            // selected when diagnostics were requested.
            var node = window.ViewModel.SelectedNode;
            IReadOnlyList<string> log;
            try
            {
                log = await client.GetLogsAsync(target, 40);
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or InvalidDataException or TaskCanceledException)
            {
                log = ["The Agent log could not be read: " + exception.Message];
            }

            // With no selected node only the log is shown. Otherwise each section is separated by
            // a blank line, and warnings are listed one per line, falling back to WarningsText
            // when there are no warning lines.
            var text = node is null
                ? string.Join(Environment.NewLine, log)
                : string.Join(Environment.NewLine + Environment.NewLine,
                    node.ProcessSummary, node.DiagnosticsSummary, node.StorageSummary, node.RetentionSummary,
                    string.Join(Environment.NewLine, node.WarningLines.DefaultIfEmpty(node.WarningsText)),
                    "Agent log:" + Environment.NewLine + string.Join(Environment.NewLine, log));
            MessageBox.Show(window, text, "Diagnostics · " + target.Name, MessageBoxButton.OK, MessageBoxImage.Information);
        };
        window.Show();
        return window;
    }

    /// <summary>
    /// Raised by this window after relaying the view model's request; Open subscribes to it.
    /// </summary>
    public event EventHandler<DrareTor.ProjectModel.RuntimeTargetDefinition>? DiagnosticsRequested;

    public event EventHandler? AddNodeRequested;

    public event EventHandler<DrareTor.ProjectModel.RuntimeTargetDefinition>? PrepareNodeRequested;

    public ControlCenterViewModel ViewModel { get; }

    private async void Refresh_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ViewModel.RefreshAsync();
    }

    private void AddNode_Click(object sender, RoutedEventArgs eventArgs)
    {
        ViewModel.RequestAddNode();
    }

    private void PrepareNode_Click(object sender, RoutedEventArgs eventArgs)
    {
        ViewModel.RequestPrepareNode();
    }

    private async void Deploy_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ViewModel.DeployAsync();
    }

    private async void Start_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ViewModel.StartAsync();
    }

    private async void Stop_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ViewModel.StopAsync();
    }

    private async void Restart_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ViewModel.RestartAsync();
    }

    private async void Rollback_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ViewModel.RollbackAsync();
    }

    private async void OpenHmi_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ViewModel.OpenHmiAsync();
    }

    private void Diagnostics_Click(object sender, RoutedEventArgs eventArgs)
    {
        ViewModel.OpenDiagnostics();
    }

    private void OnOpenUrlRequested(object? sender, string url)
    {
        // Only absolute http or https URLs are launched; any other string is ignored without a
        // message.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // Shell execution lets the operating system open the URL in its default handler rather
            // than treating it as a program path.
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
    }

    private void OnDiagnosticsRequested(object? sender, DrareTor.ProjectModel.RuntimeTargetDefinition target)
    {
        DiagnosticsRequested?.Invoke(this, target);
    }

    private void OnAddNodeRequested(object? sender, EventArgs eventArgs)
    {
        AddNodeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnPrepareNodeRequested(object? sender, DrareTor.ProjectModel.RuntimeTargetDefinition target)
    {
        PrepareNodeRequested?.Invoke(this, target);
    }
}
