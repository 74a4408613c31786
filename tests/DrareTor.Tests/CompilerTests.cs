/*
 * Compiles the tank-demo sample into a zip package and reads it back, and checks what the package
 * contains. TankDemoSample finds samples/tank-demo by walking up from the test output folder and
 * copies only its .xml files into a temporary folder, so builds never write into the repository.
 * The failure tests edit the copied project.xml to add assets: a PNG that does not exist, and an
 * SVG that is refused in one form and sanitized in another. The last two tests call
 * RenderSceneProjector directly on hand-built component definitions to check how instances are
 * expanded.
 */
using System.IO.Compression;
using DrareTor.ProjectCompiler;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.Rendering.Core;

namespace DrareTor.Tests;

/// <summary>The example project the README builds (samples/tank-demo), copied so a build does not write into the repository.</summary>
internal static class TankDemoSample
{
    public static string CopyTo(string root)
    {
        string? source = AppContext.BaseDirectory;
        // The walk stops at the first ancestor that holds samples/tank-demo/project.xml. At the
        // file system root GetDirectoryName returns null, which ends the loop and fails the
        // NotNull assert.
        while (source is not null && !File.Exists(Path.Combine(source, "samples", "tank-demo", "project.xml")))
        {
            source = Path.GetDirectoryName(source);
        }

        Assert.NotNull(source);
        string target = Path.Combine(root, "tank-demo");
        foreach (string file in Directory.GetFiles(Path.Combine(source, "samples", "tank-demo"), "*.xml", SearchOption.AllDirectories))
        {
            // Each file keeps its path relative to the sample folder, so screens/main.xml lands
            // under screens in the copy.
            string copy = Path.Combine(target, Path.GetRelativePath(Path.Combine(source, "samples", "tank-demo"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        return target;
    }
}

public sealed class CompilerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("draretor-compiler-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task CompilingTheSampleWritesAPackageThatReadsBack()
    {
        string project = TankDemoSample.CopyTo(_root);
        // The output sits two levels below folders that do not exist yet, so the compiler must
        // create the missing directories.
        string output = Path.Combine(_root, "out", "nested", "tank.metapkg");

        ProjectCompileResult result = await new ProjectCompiler.ProjectCompiler().CompileAsync(project, output);

        Assert.True(result.IsSuccess, string.Join(Environment.NewLine, result.Diagnostics));
        using (ZipArchive archive = ZipFile.OpenRead(output))
        {
            string[] entries = archive.Entries.Select(entry => entry.FullName).ToArray();
            // Subset allows the package to hold other entries beyond these five.
            Assert.Subset(entries.ToHashSet(), new HashSet<string> { "manifest.json", "screens/main.scene.json", "tags.json", "hmi-variables.json", "viewer/index.html" });
        }

        RuntimePackage package = (await new RuntimePackageReader().ReadAsync(output)).Package!;
        // The hash reported by the compiler and the one in the manifest read back from disk must
        // agree.
        Assert.Equal(result.Manifest!.ContentSha256, package.Manifest.ContentSha256);
        Assert.Equal(["pump.run", "tank.level"], package.Tags.Select(tag => tag.Id));
        RenderNode button = package.Screens["main"].Nodes.Single(node => node.Id == "pumpToggle");
        Assert.Equal(ButtonActionType.WriteTag, button.ActionType);
        Assert.Contains("/api/online/values/stream", System.Text.Encoding.UTF8.GetString(package.Files["viewer/index.html"]));
    }

    [Fact]
    public async Task AMissingAssetFileIsADiagnosticNotAnException()
    {
        string project = TankDemoSample.CopyTo(_root);
        string projectFile = Path.Combine(project, "project.xml");
        // Each "/>" becomes an Assets block followed by a new </Project>. This works because the
        // copied project's root Project element is written as self-closing.
        File.WriteAllText(projectFile, File.ReadAllText(projectFile).Replace(
            "/>", "><Assets><Asset id=\"logo\" kind=\"Png\" relativePath=\"assets/logo.png\" /></Assets></Project>"));

        ProjectCompileResult result = await new ProjectCompiler.ProjectCompiler().CompileAsync(project, Path.Combine(_root, "p.metapkg"));

        Assert.False(result.IsSuccess);
        Assert.Contains(result.Diagnostics, line => line.Contains("logo", StringComparison.Ordinal));
        // A failed compile reports the missing asset by its id and leaves no package file behind.
        Assert.False(File.Exists(Path.Combine(_root, "p.metapkg")));
    }

    [Fact]
    public async Task AnSvgAssetIsPackagedOnlyAsTheSanitizedCopy()
    {
        string project = TankDemoSample.CopyTo(_root);
        string projectFile = Path.Combine(project, "project.xml");
        File.WriteAllText(projectFile, File.ReadAllText(projectFile).Replace(
            "/>", "><Assets><Asset id=\"logo\" kind=\"Svg\" relativePath=\"logo.svg\" /></Assets></Project>"));
        // The onclick attribute in the first SVG makes the compile fail with BUILD011. The second
        // SVG carries only data-x, so it builds, but the packaged copy must have that attribute
        // removed.
        File.WriteAllText(Path.Combine(project, "logo.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\"><rect width=\"4\" height=\"4\" onclick=\"alert(1)\" /></svg>");

        ProjectCompileResult refused = await new ProjectCompiler.ProjectCompiler().CompileAsync(project, Path.Combine(_root, "refused.metapkg"));
        File.WriteAllText(Path.Combine(project, "logo.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\"><rect width=\"4\" height=\"4\" data-x=\"1\" /></svg>");
        ProjectCompileResult built = await new ProjectCompiler.ProjectCompiler().CompileAsync(project, Path.Combine(_root, "built.metapkg"));

        Assert.Contains(refused.StructuredDiagnostics, item => item.Code == "BUILD011");
        RuntimePackage package = (await new RuntimePackageReader().ReadAsync(built.PackagePath!)).Package!;
        // An asset given as relativePath "logo.svg" is stored in the package as assets/logo.svg.
        Assert.DoesNotContain("data-x", System.Text.Encoding.UTF8.GetString(package.Files["assets/logo.svg"]));
    }

    [Fact]
    public void AComponentThatContainsItselfIsExpandedOnlyOnce()
    {
        var loop = new ComponentDefinition("loop", "Loop", 100, 100);
        // The loop definition contains an instance of itself.
        loop.Nodes.Add(new ComponentInstanceNode("self") { DefinitionId = "loop", Width = 50, Height = 50 });
        var screen = new ScreenDefinition("s1", "Screen", 800, 480);
        screen.Nodes.Add(new ComponentInstanceNode("l1") { DefinitionId = "loop", Width = 100, Height = 100 });

        // Tag values may be null here. Expansion follows the self-reference once and then stops,
        // so the scene holds only l1 and l1.self, each child id prefixed with its owner's id and a
        // dot.
        RenderScene scene = new RenderSceneProjector().Project(screen, null, new Dictionary<string, ComponentDefinition> { ["loop"] = loop });

        Assert.Equal(["l1", "l1.self"], scene.Nodes.Select(node => node.Id));
    }

    [Fact]
    public void AComponentInstanceIsExpandedWithItsParametersLocalsAndCommandsResolved()
    {
        var valve = new ComponentDefinition("valve", "Valve", 100, 100) { ResizeMode = ComponentResizeMode.Stretch };
        valve.Parameters.Add(new ComponentParameterDefinition("Level", "label.textBinding", string.Empty));
        valve.Parameters.Add(new ComponentParameterDefinition("Colour", string.Empty, "#FF0000"));
        valve.Commands.Add(new ComponentCommandDefinition("Open"));
        var label = new TextNode("label") { X = 10, Y = 20, Width = 80, Height = 20 };
        label.PropertyBindings.Add(new PropertyBindingDefinition { TargetProperty = "fill", SourceTagId = "{Colour}" });
        label.PropertyBindings.Add(new PropertyBindingDefinition { TargetProperty = "visible", SourceTagId = "@local.shown" });
        valve.Nodes.Add(label);
        var screen = new ScreenDefinition("s1", "Screen", 800, 480);
        // With Stretch, the 100 by 100 definition is drawn at 50 by 200, which scales x by 0.5 and
        // y by 2. The label at (10, 20), 80 by 20, therefore becomes (200 + 5, 100 + 40) with size
        // 40 by 40.
        var instance = new ComponentInstanceNode("v1") { DefinitionId = "valve", X = 200, Y = 100, Width = 50, Height = 200 };
        instance.ParameterBindings["Level"] = "tank.level";
        // Mapping the Open command makes that command report Mapped on the expanded owner node.
        instance.CommandMappings["Open"] = new ComponentCommandMappingDefinition { Id = "open-map" };
        screen.Nodes.Add(instance);

        RenderScene scene = new RenderSceneProjector().Project(
            screen,
            new Dictionary<string, RenderTagValue> { ["tank.level"] = new(42.5, "Good", "42.5") },
            new Dictionary<string, ComponentDefinition> { ["valve"] = valve });

        RenderNode owner = scene.Nodes.Single(node => node.Id == "v1");
        RenderNode child = scene.Nodes.Single(node => node.Id == "v1.label");
        Assert.True(owner.ComponentCommands!.Single().Mapped);
        Assert.Equal("v1", child.OwnerId);
        Assert.Equal((205d, 140d, 40d, 40d), (child.X, child.Y, child.Width, child.Height));
        // The Level parameter targets label.textBinding, so the child takes the instance's
        // tank.level binding and its display text "42.5" from the tag values passed in.
        Assert.Equal(("tank.level", "42.5"), (child.Binding, child.DisplayValue));
        // Both "{Colour}" and "@local.shown" are rewritten to ids made from screen s1 and instance
        // v1. Parameters get a ".parameter." segment and locals do not.
        Assert.Equal(
            ["__component.s1.v1.parameter.Colour", "__component.s1.v1.shown"],
            child.PropertyBindings!.Select(binding => binding.SourceTagId));
    }
}
