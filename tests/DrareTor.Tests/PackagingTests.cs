/*
 * Round-trips runtime packages through RuntimePackageWriter and RuntimePackageReader in a
 * temporary folder that Dispose deletes. Manifest and Content build one small package with a
 * single screen, one simulated tag, an empty HMI variable list and a viewer page. The tests write
 * that package and then read it back in one of three ways: as it was written, after an entry has
 * been edited in the zip, or from a hand-made zip whose entry path leaves the package.
 */
using System.IO.Compression;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.Rendering.Core;

namespace DrareTor.Tests;

public sealed class PackagingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("draretor-package-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The manifest names screens/main.scene.json, tags.json, viewer/index.html and
    /// hmi-variables.json, and Content supplies each of them.
    /// </summary>
    private static RuntimePackageManifest Manifest() => new(
        "1.0", "1.0", "plant", "Plant", "main",
        [new RuntimeScreenDescriptor("main", "Main", "screens/main.scene.json", ScreenKind.Standard)],
        "tags.json", "viewer/index.html", string.Empty, [], [], "hmi-variables.json", null, null, []);

    private static SortedDictionary<string, byte[]> Content()
    {
        var scene = new RenderScene("1.0", "main", "Main", 800, 480, 10,
            [new RenderNode("level", "Text", 10, 20, 100, 30, 0, string.Empty, "tank.level", "%", null, null, string.Empty, "Unknown")]);
        // The descriptor's 90 comes back from the package as the tag's HighAlarm, which the first
        // test checks.
        RuntimeTagDescriptor[] tags = [new("tank.level", TagDataType.Double, "%", null, "42", false, 10, 90, TagProtocol.Simulator, 1000, true, 1, 0, null, "Level", string.Empty, null)];
        // The dictionary keeps entries in ordinal key order, the same on every call.
        return new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["screens/main.scene.json"] = System.Text.Encoding.UTF8.GetBytes(RenderSceneJson.Serialize(scene)),
            ["tags.json"] = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(tags, RuntimePackage.JsonOptions),
            ["hmi-variables.json"] = "[]"u8.ToArray(),
            ["viewer/index.html"] = "<!DOCTYPE html>"u8.ToArray(),
        };
    }

    [Fact]
    public async Task WrittenPackageReadsBackWithItsContentHashAndTheSameBytesEachTime()
    {
        // The first path sits under folders that do not exist yet, so the write must create them.
        string first = Path.Combine(_root, "missing", "folder", "a.metapkg");
        string second = Path.Combine(_root, "b.metapkg");
        await new RuntimePackageWriter().WriteAsync(first, Manifest(), Content());
        await new RuntimePackageWriter().WriteAsync(second, Manifest(), Content());

        RuntimePackageReadResult read = await new RuntimePackageReader().ReadAsync(first);

        Assert.True(read.IsSuccess, string.Join(" ", read.Diagnostics));
        // The manifest read back carries a SHA-256 of the content as 64 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{64}$", read.Package!.Manifest.ContentSha256);
        Assert.Equal("tank.level", read.Package.Screens["main"].Nodes.Single().Binding);
        Assert.Equal(90, read.Package.Tags.Single().HighAlarm);
        // Two writes of the same input must give identical files, so nothing in the output varies
        // between runs.
        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(second));
    }

    [Fact]
    public async Task ReaderRefusesAPackageWhoseContentWasChangedAfterWriting()
    {
        string path = Path.Combine(_root, "p.metapkg");
        await new RuntimePackageWriter().WriteAsync(path, Manifest(), Content());
        // Replaces tags.json with an empty array directly in the zip and leaves the manifest and
        // its recorded hash as written.
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            archive.GetEntry("tags.json")!.Delete();
            using StreamWriter writer = new(archive.CreateEntry("tags.json").Open());
            writer.Write("[]");
        }

        RuntimePackageReadResult read = await new RuntimePackageReader().ReadAsync(path);

        Assert.False(read.IsSuccess);
        Assert.Contains(read.Diagnostics, message => message.Contains("content hash", StringComparison.Ordinal));
    }

    [Fact]
    public async Task ReaderRefusesAnEntryThatPointsOutOfThePackage()
    {
        string path = Path.Combine(_root, "evil.metapkg");
        // Builds a zip with one entry whose name climbs out of the package root through ../.
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using StreamWriter writer = new(archive.CreateEntry("../outside.txt").Open());
            writer.Write("x");
        }

        RuntimePackageReadResult read = await new RuntimePackageReader().ReadAsync(path);

        // The reader returns no package at all, and its diagnostics name the entry.
        Assert.Null(read.Package);
        Assert.Contains(read.Diagnostics, message => message.Contains("../outside.txt", StringComparison.Ordinal));
    }
}
