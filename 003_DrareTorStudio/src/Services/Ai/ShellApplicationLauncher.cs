/*
 * Starts an application by handing shell:AppsFolder\<id> to explorer.exe, and reports the outcome
 * as a success flag, an HRESULT and a message instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace DrareTor.Studio.Services.Ai;

/// <summary>
/// Starts an application by its AppUserModelId through the shell's applications folder
/// (<c>explorer.exe shell:AppsFolder\&lt;id&gt;</c>), which serves packaged and
/// Start-menu applications alike.
/// </summary>
public sealed class ShellApplicationLauncher : IPackagedApplicationLauncher
{
    public (bool Succeeded, int HResult, string Message) Activate(string appUserModelId, string? arguments = null)
    {
        if (string.IsNullOrWhiteSpace(appUserModelId))
        {
            // A blank identity is refused before any process starts.
            return (false, unchecked((int)0x80070057), "No application identity was given.");
        }

        try
        {
            var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            // The identity is added as one argument, so spaces in it need no quoting; any extra
            // arguments follow as one further argument.
            info.ArgumentList.Add(@"shell:AppsFolder\" + appUserModelId);
            if (!string.IsNullOrWhiteSpace(arguments))
            {
                info.ArgumentList.Add(arguments);
            }

            using var process = Process.Start(info);
            // Success means only that explorer.exe was started; whether the application itself
            // opened is not checked.
            return process is null
                ? (false, unchecked((int)0x80004005), "The shell did not start the application.")
                : (true, 0, "Started.");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Start-up failures carry the exception's own HRESULT and message.
            return (false, exception.HResult, exception.Message);
        }
    }
}
