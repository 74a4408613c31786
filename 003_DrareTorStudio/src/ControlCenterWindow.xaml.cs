using System;
using System.Diagnostics;
using System.Windows;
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
        Loaded += async (_, _) => await ViewModel.RefreshAsync();
        Closed += (_, _) =>
        {
            ViewModel.OpenUrlRequested -= OnOpenUrlRequested;
            ViewModel.DiagnosticsRequested -= OnDiagnosticsRequested;
            ViewModel.AddNodeRequested -= OnAddNodeRequested;
            ViewModel.PrepareNodeRequested -= OnPrepareNodeRequested;
        };
    }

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
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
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
