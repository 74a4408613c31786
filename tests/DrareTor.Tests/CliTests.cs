/*
 * Runs the draretor command line inside the test process. It calls the program's non-public static
 * Main through reflection, with Console output and error swapped for string writers, and then
 * checks the exit code and the captured text. The codes seen are 0 for success, 1 when diagnostics
 * are reported and 2 for an unknown command. Every test that needs a project works on its own copy
 * of the tank-demo sample under a fresh temporary folder, which Dispose deletes.
 */
using System.Reflection;
using DrareTor.ProjectPackaging;

namespace DrareTor.Tests;

public sealed class CliTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("draretor-cli-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Runs <c>draretor</c> with the given arguments, as its entry point does.</summary>
    private static async Task<(int Exit, string Output, string Error)> RunAsync(params string[] args)
    {
        // Main is not public, so it can only be reached through reflection. The program treats it
        // as an async entry point that returns Task<int>.
        MethodInfo main = typeof(DrareTor.Build.Cli.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        TextWriter output = Console.Out, error = Console.Error;
        var capturedOutput = new StringWriter();
        var capturedError = new StringWriter();
        // The Console writers are process-wide. The finally block puts the originals back even
        // when Main throws, so later output is not lost into a dead StringWriter.
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try
        {
            int exit = await (Task<int>)main.Invoke(null, [args])!;
            return (exit, capturedOutput.ToString(), capturedError.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    [Fact]
    public async Task BuildWritesThePackageAndPrintsItsSha256()
    {
        string project = TankDemoSample.CopyTo(_root);

        var (exit, output, _) = await RunAsync("build", project);

        Assert.Equal(0, exit);
        // The build writes into the project's own build folder. Reading the package back gives the
        // manifest hash that the printed "SHA-256" line must quote.
        RuntimePackageReadResult read = await new RuntimePackageReader().ReadAsync(Path.Combine(project, "build", "project.metapkg"));
        Assert.Contains($"SHA-256 {read.Package!.Manifest.ContentSha256}", output);
    }

    [Fact]
    public async Task BuildOfAProjectWithAnErrorExitsOneWithTheDiagnostic()
    {
        string project = TankDemoSample.CopyTo(_root);
        string screen = Path.Combine(project, "screens", "main.xml");
        // The added button navigates to the screen "nowhere", which does not exist. The build must
        // stop with MODEL042 on stderr and write no package.
        File.WriteAllText(screen, File.ReadAllText(screen).Replace(
            "</Screen>", "<Button id=\"go\" x=\"0\" y=\"0\" width=\"80\" height=\"40\" action=\"NavigateScreen\" target=\"nowhere\" /></Screen>"));

        var (exit, _, error) = await RunAsync("build", project);

        Assert.Equal(1, exit);
        Assert.Contains("MODEL042", error);
        Assert.False(File.Exists(Path.Combine(project, "build", "project.metapkg")));
    }

    [Fact]
    public async Task ValidateAcceptsAFolderItsProjectFileAndAScreen()
    {
        string project = TankDemoSample.CopyTo(_root);
        string screen = Path.Combine(project, "screens", "main.xml");

        // The five argument sets cover a project folder, its project.xml, the explicit
        // validate-project command, and a screen file through both validate and validate-screen.
        // Every one must exit 0.
        foreach (string[] args in new[]
        {
            new[] { "validate", project }, ["validate", Path.Combine(project, "project.xml")], ["validate-project", project],
            ["validate", screen], ["validate-screen", screen],
        })
        {
            var (exit, output, _) = await RunAsync(args);
            Assert.Equal(0, exit);
            Assert.Contains("is valid", output);
        }
    }

    [Fact]
    public async Task ABrokenScreenExitsOneWithCodeLineAndMessage()
    {
        string screen = Path.Combine(_root, "broken.xml");
        // The screen has width but no height.
        File.WriteAllText(screen, "<Screen schemaVersion=\"1.0\" id=\"x\" name=\"X\" width=\"10\" />");

        var (exit, output, _) = await RunAsync("validate", screen);

        Assert.Equal(1, exit);
        Assert.Contains("Error METAML005 (1,2): Attribute 'height' is required", output);
    }

    [Fact]
    public async Task AnUnknownCommandPrintsUsageAndExitsTwo()
    {
        var (exit, _, error) = await RunAsync("frobnicate", "x");

        Assert.Equal(2, exit);
        // An unknown command exits 2 and prints usage text, including the build syntax, on stderr.
        Assert.Contains("draretor build <project-directory|project.xml>", error);
    }
}
