/*
 * Implements the project dialog contract with WPF folder and file pickers and message boxes. When
 * the application has a main window, each dialog is parented to it. Every public member goes
 * through Show or Message, so a dialog opened before a main window exists still works, just
 * without an owner. A cancelled picker gives null, and each message box turns the pressed button
 * into true, false or null.
 */
using System.Windows;
using Microsoft.Win32;

namespace DrareTor.Studio.Services;

/// <summary><see cref="IProjectDialogService"/> over the WPF file dialogs and message boxes.</summary>
public sealed class WpfProjectDialogService : IProjectDialogService
{
    public string? SelectNewProjectFolder()
    {
        var dialog = new OpenFolderDialog { Title = LocalizationService.Get("NewProjectFolderTitle") };
        // The picker reopens until the user either cancels, which returns null, or picks an empty
        // folder; picking a folder that already holds files or subfolders shows an error and
        // loops.
        while (Show(dialog) == true)
        {
            if (!Directory.EnumerateFileSystemEntries(dialog.FolderName).Any()) return dialog.FolderName;
            ShowError(LocalizationService.Get("NewProjectFolderTitle"), LocalizationService.Get("NewProjectFolderNotEmpty"));
        }
        return null;
    }

    public string? SelectProjectToOpen()
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get("OpenProjectTitle"),
            Filter = "DrareTor project (project.xml)|project.xml|XML (*.xml)|*.xml",
            CheckFileExists = true
        };
        return Show(dialog) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Yes means save and No means discard. Cancel, or closing the box, falls to the default arm
    /// and gives null, so the caller can abort the operation.
    /// </summary>
    public bool? AskSaveChanges(string projectName) =>
        Message(LocalizationService.Get("SaveChangesPrompt", projectName), LocalizationService.Get("SaveChangesTitle"),
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => true,
            MessageBoxResult.No => false,
            _ => null
        };

    public bool Confirm(string title, string message) =>
        Message(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public bool ConfirmDeploymentOperation(string title, string message) =>
        Message(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;

    public void ShowError(string title, string message) =>
        Message(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    private static Window? Owner => Application.Current?.MainWindow;

    private static bool? Show(CommonDialog dialog) => Owner is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog();

    private static MessageBoxResult Message(string text, string caption, MessageBoxButton buttons, MessageBoxImage image) =>
        Owner is { } owner ? MessageBox.Show(owner, text, caption, buttons, image) : MessageBox.Show(text, caption, buttons, image);
}
