namespace DrareTor.Studio.Services;

/// <summary>The dialogs the Studio's project commands ask the user through.</summary>
public interface IProjectDialogService
{
    /// <summary>An empty folder for a new project; null when cancelled.</summary>
    string? SelectNewProjectFolder();

    /// <summary>A project folder or its <c>project.xml</c> to open; null when cancelled.</summary>
    string? SelectProjectToOpen();

    /// <summary>Save the changes of <paramref name="projectName"/> first? true = save, false = discard, null = cancel.</summary>
    bool? AskSaveChanges(string projectName);

    bool Confirm(string title, string message);

    /// <summary>Asks before a deployment operation on a runtime target (stage, activate, rollback ...).</summary>
    bool ConfirmDeploymentOperation(string title, string message);

    void ShowError(string title, string message);
}
