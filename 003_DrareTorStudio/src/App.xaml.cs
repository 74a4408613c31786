using DrareTor.ProjectModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DrareTor.ProjectCompiler;
using System.Windows.Media.Animation;
using DrareTor.Studio.Experimental;
using DrareTor.Studio.Services;


namespace DrareTor.Studio;

/// <summary>
/// The Studio application: reads the start-up arguments (a project folder, the Fluid shell and
/// floating-proof flags), starts the diagnostics session and opens the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>Writes one start-up step to the diagnostics log.</summary>
    public static void LogStartup(string message) =>
        StudioDiagnostics.Current.Information("Startup", "StartupStep", message);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        StudioDiagnostics.StartSession();
        LogStartup("Application started");

#if DEBUG
        if (e.Args.Contains(NativeInputProofWindow.Flag, StringComparer.Ordinal))
        {
            MainWindow = new NativeInputProofWindow();
            MainWindow.Show();
            return;
        }
#endif

        var projectPath = e.Args.FirstOrDefault(argument => !argument.StartsWith("--", StringComparison.Ordinal));
        var floatingWorkspaceProof = FloatingProofPaths.DeveloperMode;
        var fluidShellPreview = FluidShellPaths.Enabled;
        LogStartup(fluidShellPreview ? "Opening the main window (Fluid shell)" : "Opening the main window");
        MainWindow = new MainWindow(projectPath, floatingWorkspaceProof, fluidShellPreview);
        MainWindow.Show();
        LogStartup("Main window shown");
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) =>
        StudioDiagnostics.Current.Error("Application", "UnhandledException", e.Exception.Message, e.Exception);
}
