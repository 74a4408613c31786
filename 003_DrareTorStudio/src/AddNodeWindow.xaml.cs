/*
 * Code-behind that forwards the window's buttons to its view model, which holds the state and does
 * the connection, host-key, install and bundle work. The window itself only opens a file dialog,
 * copies the report to the clipboard and closes.
 */
using System.Windows;
using DrareTor.Studio.ViewModels;
using Microsoft.Win32;

namespace DrareTor.Studio;

/// <summary>Adds a runtime node or prepares an existing one over SSH (the view of <see cref="AddNodeViewModel"/>).</summary>
public partial class AddNodeWindow : Window
{
    public AddNodeWindow(AddNodeViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = viewModel;
    }

    public AddNodeViewModel ViewModel { get; }

    /// <summary>
    /// PasswordBox.Password is not a dependency property and cannot be bound, so each change is
    /// copied into the view model by hand.
    /// </summary>
    private void Password_Changed(object sender, RoutedEventArgs eventArgs) => ViewModel.Password = PasswordInput.Password;

    private void Advanced_Click(object sender, RoutedEventArgs eventArgs) => ViewModel.ToggleAdvanced();

    private async void Test_Click(object sender, RoutedEventArgs eventArgs) => await ViewModel.TestConnectionAsync();

    private async void Trust_Click(object sender, RoutedEventArgs eventArgs) => await ViewModel.TrustHostKeyAsync();

    private void CancelHostKey_Click(object sender, RoutedEventArgs eventArgs) => ViewModel.CancelHostKey();

    private async void Install_Click(object sender, RoutedEventArgs eventArgs) => await ViewModel.InstallRuntimeAsync();

    /// <summary>The primary button trusts a pending host key, closes a prepared node, or installs.</summary>
    private async void Primary_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The checks run in priority order, so a pending host key is handled before anything else;
        // when none applies the click does nothing.
        if (ViewModel.HasPendingHostKey)
            await ViewModel.TrustHostKeyAsync();
        else if (ViewModel.IsPrepared)
            Close();
        else if (ViewModel.CanInstall)
            await ViewModel.InstallRuntimeAsync();
        else if (ViewModel.CanTest)
            await ViewModel.TestConnectionAsync();
    }

    private void ChooseBundle_Click(object sender, RoutedEventArgs eventArgs)
    {
        var dialog = new OpenFileDialog { Filter = "Runtime package (*.zip)|*.zip", Title = "Choose the Runtime package" };
        // ShowDialog returns a nullable bool, so only an explicit true passes the chosen path on.
        if (dialog.ShowDialog(this) == true)
            ViewModel.ChooseBundle(dialog.FileName);
    }

    private void ClearBundle_Click(object sender, RoutedEventArgs eventArgs) => ViewModel.ClearBundleOverride();

    /// <summary>
    /// Copies whatever report text the view model currently holds.
    /// </summary>
    private void CopyReport_Click(object sender, RoutedEventArgs eventArgs) => Clipboard.SetText(ViewModel.DiagnosticReport);

    private void Close_Click(object sender, RoutedEventArgs eventArgs) => Close();
}
