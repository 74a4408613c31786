/*
 * Tests ProjectDirectoryService, which saves a project as a folder of files and loads it back,
 * along with the SVG sanitizer and importer. SavedProjectAsync creates a project through the
 * service and fills it with a second screen, a device with its Modbus connection, a tag, a
 * navigation menu, an HMI variable and a style. It saves the project under a temporary folder that
 * Dispose deletes, and the tests then load, re-save, damage or replace those files. LoadAsync
 * accepts a folder or a project file path and reports failures as diagnostics carrying a code, a
 * file and a line.
 */
using DrareTor.ProjectModel;
using DrareTor.ProjectSystem;

namespace DrareTor.Tests;

public sealed class ProjectSystemTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("draretor-project-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task<ProjectWorkspace> SavedProjectAsync(string folder)
    {
        var service = new ProjectDirectoryService();
        // Create supplies the first screen, main, which the Home button navigates to, so the added
        // screen is Screens[1].
        var workspace = service.Create("plant", "Plant");
        var project = workspace.Project;
        project.Screens.Add(new ScreenDefinition("overview", "Overview", 1280, 720));
        project.Screens[1].Nodes.Add(new ButtonNode("home") { Width = 120, Height = 40, Text = "Home", ActionType = ButtonActionType.NavigateScreen, ActionTarget = "main" });
        // The device and the connection refer to each other by id, and the tag names the device.
        project.Devices.Add(new DeviceDefinition("plc1", "PLC 1") { Host = "127.0.0.1", ConnectionId = "plc1_tcp" });
        project.Connections.Add(new ConnectionDefinition("plc1_tcp", "PLC 1 Modbus", TagProtocol.ModbusTcp) { DeviceId = "plc1", Port = 1502 });
        project.Tags.Add(new TagDefinition("Plant.Level", TagDataType.Double) { Protocol = TagProtocol.ModbusTcp, DeviceId = "plc1", Address = "hr/10", HighAlarm = 90 });
        var menu = new NavigationMenuDefinition("nav", "Main menu");
        menu.Items.Add(new NavigationItemDefinition("go_overview", "Overview", NavigationItemKind.Screen) { Target = "overview" });
        project.NavigationMenus.Add(menu);
        project.DefaultNavigationMenuId = "nav";
        project.HmiVariables.Add(new HmiVariableDefinition { Id = "shift", Name = "Shift", DataType = HmiVariableType.Integer, InitialValue = "1" });
        project.Style.ScreenBackground = "#101010";
        // The folder _root/a does not exist yet, so SaveAsync has to create it.
        workspace.ProjectFilePath = Path.Combine(_root, folder, ProjectDirectoryService.ProjectFileName);
        await service.SaveAsync(workspace);
        return workspace;
    }

    /// <summary>
    /// Maps each file's path relative to the folder to its text, so two project folders can be
    /// compared as dictionaries.
    /// </summary>
    private static Dictionary<string, string> Files(string directory) => Directory
        .GetFiles(directory, "*", SearchOption.AllDirectories)
        .ToDictionary(file => Path.GetRelativePath(directory, file), File.ReadAllText);

    [Fact]
    public async Task SavedFolderLoadsBackAsTheSameProject()
    {
        var saved = await SavedProjectAsync("a");
        var service = new ProjectDirectoryService();

        var load = await service.LoadAsync(saved.ProjectDirectory);
        Assert.True(load.IsSuccess, string.Join("; ", load.Diagnostics));
        var project = load.Value!.Project;
        // Order() is used because the assertion is about which screens exist, not the order they
        // load in.
        Assert.Equal(["main", "overview"], project.Screens.Select(screen => screen.Id).Order());
        Assert.Equal("127.0.0.1", Assert.Single(project.Devices).Host);
        Assert.Equal(1502, Assert.Single(project.Connections).Port);
        Assert.Equal(90, Assert.Single(project.Tags).HighAlarm);
        Assert.Equal("overview", Assert.Single(Assert.Single(project.NavigationMenus).Items).Target);
        Assert.Equal(("#101010", "nav"), (project.Style.ScreenBackground, project.DefaultNavigationMenuId));

        // Saving the loaded project elsewhere gives the same bytes: nothing is lost or reordered.
        load.Value.ProjectFilePath = Path.Combine(_root, "b", ProjectDirectoryService.ProjectFileName);
        await service.SaveAsync(load.Value);
        // Both folders must hold the same relative paths with the same text.
        Assert.Equal(Files(saved.ProjectDirectory), Files(load.Value.ProjectDirectory));

        // A removed screen's file is removed too; files that are not the project's stay.
        File.WriteAllText(Path.Combine(load.Value.ProjectDirectory, "AGENTS.md"), "notes");
        // The menu goes too because its only item targets the removed screen, so nothing refers to
        // overview any more.
        project.Screens.Remove(project.FindScreen("overview"));
        project.NavigationMenus.Clear();
        project.DefaultNavigationMenuId = string.Empty;
        await service.SaveAsync(load.Value);
        Assert.False(File.Exists(Path.Combine(load.Value.ProjectDirectory, "screens", "overview.xml")));
        Assert.True(File.Exists(Path.Combine(load.Value.ProjectDirectory, "AGENTS.md")));
        // This reload passes the project file path instead of the folder; both forms load.
        Assert.True((await service.LoadAsync(load.Value.ProjectFilePath)).IsSuccess);
    }

    [Fact]
    public async Task BrokenFilesAndUnknownReferencesNameTheirFile()
    {
        var saved = await SavedProjectAsync("a");
        var service = new ProjectDirectoryService();
        var overview = Path.Combine(saved.ProjectDirectory, "screens", "overview.xml");

        // Points the Home button at a screen that does not exist; the failure must be MODEL042 and
        // name overview.xml as its file.
        File.WriteAllText(overview, File.ReadAllText(overview).Replace("target=\"main\"", "target=\"nowhere\""));
        var unknown = await service.LoadAsync(saved.ProjectDirectory);
        Assert.False(unknown.IsSuccess);
        Assert.Contains(unknown.Diagnostics, d => d.Code == "MODEL042" && d.FilePath == overview);

        // Cuts the XML off inside the root element's attributes on its second line; the parse
        // error is then the only diagnostic, there is no project, and the reported line is 2.
        File.WriteAllText(overview, "<Screen schemaVersion=\"1.0\"\n  id=");
        var broken = await service.LoadAsync(saved.ProjectFilePath);
        Assert.Null(broken.Value);
        var error = Assert.Single(broken.Diagnostics);
        Assert.Equal((overview, 2), (error.FilePath, error.Line));

        // A folder that does not exist gives the single code PROJ001.
        var missing = await service.LoadAsync(Path.Combine(_root, "nothing"));
        Assert.Equal("PROJ001", Assert.Single(missing.Diagnostics).Code);
    }

    [Fact]
    public async Task LegacyProjectIsMigratedToDevicesAndConnections()
    {
        var folder = Path.Combine(_root, "legacy");
        Directory.CreateDirectory(folder);
        // A 0.3 project puts host, port and unit into each tag's modbus-tcp address, followed by
        // the register part hr/7 or hr/8.
        File.WriteAllText(Path.Combine(folder, "project.xml"), "<Project schemaVersion=\"0.3\" id=\"old\" name=\"Old\" />");
        File.WriteAllText(Path.Combine(folder, "tags.xml"), """
            <Tags schemaVersion="0.3">
              <Tag id="Line.Speed" dataType="Integer" protocol="ModbusTcp" address="modbus-tcp://127.0.0.1:1502/3/hr/7" />
              <Tag id="Line.Count" dataType="Integer" protocol="ModbusTcp" address="modbus-tcp://127.0.0.1:1502/3/hr/8" />
            </Tags>
            """);

        var load = await new ProjectDirectoryService().LoadAsync(folder);
        Assert.True(load.IsSuccess, string.Join("; ", load.Diagnostics));
        var project = load.Value!.Project;
        // Loading migrates the project to schema 1.0 and records that the source was 0.3.
        Assert.Equal(("1.0", "0.3"), (project.SchemaVersion, project.SourceSchemaVersion));
        var device = Assert.Single(project.Devices);
        var connection = Assert.Single(project.Connections);
        Assert.Equal(("127.0.0.1", 3, 1502, device.Id), (device.Host, device.UnitId, connection.Port, connection.DeviceId));
        Assert.All(project.Tags, tag => Assert.Equal((device.Id, connection.Id), (tag.DeviceId, tag.ConnectionId)));
        Assert.Equal("hr/7", project.FindTag("Line.Speed").Address);
        // A second load of the unchanged legacy folder yields the same device and connection ids.
        var again = (await new ProjectDirectoryService().LoadAsync(folder)).Value!.Project;
        Assert.Equal((device.Id, connection.Id), (again.Devices.Single().Id, again.Connections.Single().Id));
    }

    [Fact]
    public void SvgIsSanitizedAndImportedAsPaths()
    {
        var clean = Path.Combine(_root, "valve.svg");
        File.WriteAllText(clean, """
            <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 20 10">
              <metadata>made by hand</metadata>
              <rect x="0" y="0" width="10" height="10" fill="#00FF00" data-note="x" />
            </svg>
            """);
        // Besides the rect, this input carries a metadata element and a data-note attribute, and
        // the import reports two removed items; the rect becomes one path node, M0 0H10V10H0Z,
        // which keeps its fill and takes the viewBox width of 20.
        var import = SvgVectorImporter.Import(clean);
        Assert.Equal(2, import.RemovedItemCount);
        var node = Assert.Single(import.Nodes);
        Assert.Equal(("M0 0H10V10H0Z", "#00FF00", 20d), (node.PathData, node.Fill, node.PathViewBoxWidth));

        var hostile = Path.Combine(_root, "hostile.svg");
        // A script element makes both sanitizing and importing throw InvalidDataException.
        File.WriteAllText(hostile, "<svg xmlns=\"http://www.w3.org/2000/svg\"><script>alert(1)</script><rect width=\"1\" height=\"1\" /></svg>");
        Assert.Throws<InvalidDataException>(() => SvgAssetSanitizer.Sanitize(hostile));
        Assert.Throws<InvalidDataException>(() => SvgVectorImporter.Import(hostile));
    }
}
