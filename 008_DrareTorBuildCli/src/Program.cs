/*
 * Dispatches a first-argument verb to building a project package or to validating a project or a
 * single screen. Main resolves the path arguments to absolute form and passes them to the
 * compiler, the project loader or the screen serializer. Each of these returns diagnostics and a
 * success flag, and the diagnostics are printed before any success message. Exit codes are 0 for
 * success, 1 when a result reports failure, and 2 for bad usage or a missing screen file.
 */
using DrareTor.MetaML;
using DrareTor.ProjectCompiler;
using DrareTor.ProjectModel;
using DrareTor.ProjectSystem;

namespace DrareTor.Build.Cli;

class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length == 0) { Usage(); return 2; }
        // Verbs are matched case-insensitively, so "BUILD" and "build" behave the same.
        var command = args[0].ToLowerInvariant();
        if (command == "build")
        {
            if (args.Length is < 2 or > 3) { Usage(); return 2; }
            var projectPath = Path.GetFullPath(args[1]);
            // With no output argument, the package goes to a build folder beside the project: both
            // /p and /p/project.xml give /p/build/project.metapkg.
            var outputPath = args.Length == 3 ? Path.GetFullPath(args[2]) : Path.Combine(Directory.Exists(projectPath) ? projectPath : Path.GetDirectoryName(projectPath)!, "build", "project.metapkg");
            var result = await new ProjectCompiler.ProjectCompiler().CompileAsync(projectPath, outputPath);
            // Build diagnostics go to standard error even when the build succeeds.
            foreach (var diagnostic in result.Diagnostics) Console.Error.WriteLine(diagnostic);
            if (!result.IsSuccess) return 1;
            Console.WriteLine($"Built '{result.Manifest!.ProjectName}' -> {result.PackagePath}");
            Console.WriteLine($"Package {result.Manifest.PackageVersion}, SHA-256 {result.Manifest.ContentSha256}");
            return 0;
        }
        // Every other verb takes exactly one path; an unknown verb with one path reaches Usage
        // through the switch's default arm.
        if (args.Length != 2) { Usage(); return 2; }
        var target = Path.GetFullPath(args[1]);
        return command switch
        {
            "validate-screen" => await ValidateScreenAsync(target),
            "validate-project" => await ValidateProjectAsync(target),
            "validate" when Directory.Exists(target) || string.Equals(Path.GetFileName(target), "project.xml", StringComparison.OrdinalIgnoreCase) => await ValidateProjectAsync(target),
            "validate" => await ValidateScreenAsync(target),
            _ => Usage()
        };
    }

    internal static async Task<int> ValidateScreenAsync(string path)
    {
        if (!File.Exists(path)) { Console.Error.WriteLine($"File not found: {path}"); return 2; }
        var serializer = new ScreenMetaMlSerializer();
        var result = serializer.Parse(await File.ReadAllTextAsync(path));
        foreach (var d in result.Diagnostics)
        {
            // A line of zero or less means there is no source position, so the location is
            // omitted.
            var location = d.Line > 0 ? $"({d.Line},{d.Column})" : string.Empty;
            Console.WriteLine($"{d.Severity} {d.Code} {location}: {d.Message}");
        }
        if (!result.IsSuccess) return 1;
        Console.WriteLine($"Screen '{result.Value!.Name}' is valid: {result.Value.Nodes.Count} nodes, schema {ProjectSchema.CurrentVersion}.");
        return 0;
    }

    internal static async Task<int> ValidateProjectAsync(string path)
    {
        var result = await new ProjectDirectoryService().LoadAsync(path);
        foreach (var d in result.Diagnostics)
        {
            var location = d.Line > 0 ? $"({d.Line},{d.Column})" : string.Empty;
            var file = d.FilePath is null ? string.Empty : $" {d.FilePath}";
            Console.WriteLine($"{d.Severity} {d.Code}{file}{location}: {d.Message}");
        }
        if (!result.IsSuccess) return 1;
        Console.WriteLine($"Project '{result.Value!.Project.Name}' is valid: {result.Value.Project.Screens.Count} screen(s), schema {ProjectSchema.CurrentVersion}.");
        return 0;
    }

    /// <summary>
    /// Returning 2 lets this serve directly as a switch arm's exit code.
    /// </summary>
    internal static int Usage()
    {
        PrintUsage();
        return 2;
    }

    internal static void PrintUsage()
    {
        Console.Error.WriteLine("Usage:");
        Console.Error.WriteLine("  draretor build <project-directory|project.xml> [output.metapkg]");
        Console.Error.WriteLine("  draretor validate <project-directory|project.xml|screen.xml>");
        Console.Error.WriteLine("  draretor validate-project <project-directory|project.xml>");
        Console.Error.WriteLine("  draretor validate-screen <screen.xml>");
    }
}
