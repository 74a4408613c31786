/*
 * Loads a project folder into one MetaProject by parsing project.xml, then every *.xml under
 * screens, components and faceplates, then tags.xml. Each parser diagnostic is copied with the
 * path of its file. After loading, it migrates the schema and checks that asset files exist. Model
 * validation runs only when no error has been found so far, and each finding's object id is mapped
 * back to the file that held the object. Saving first serializes every file into an ordinal-sorted
 * map, then writes only the files whose text changed, and last deletes definition files that have
 * no entry in the map.
 */
using System.Text;
using DrareTor.MetaML;
using DrareTor.ProjectModel;

namespace DrareTor.ProjectSystem;

/// <summary>
/// Reads and writes a project folder:
/// <c>project.xml</c>, <c>screens/{id}.xml</c>, <c>components/{id}.xml</c>, <c>faceplates/{id}.xml</c>,
/// <c>tags.xml</c> and the asset files that <c>project.xml</c> names. Other files and folders
/// (<c>build/</c>, <c>.draretor/</c>, <c>AGENTS.md</c>) are neither read nor touched.
/// </summary>
public sealed class ProjectDirectoryService
{
    /// <summary>
    /// Appended only when LoadAsync is given a folder; SaveAsync keeps whatever file name the
    /// workspace path already has.
    /// </summary>
    public const string ProjectFileName = "project.xml";
    private const string TagsFileName = "tags.xml";
    /// <summary>
    /// These names are also the key prefixes that FileOf builds and that the delete pass in
    /// SaveAsync rebuilds, so the three must stay in step.
    /// </summary>
    private static readonly string[] DefinitionFolders = ["screens", "components", "faceplates"];
    /// <summary>
    /// UTF-8 without a byte-order mark, so the same text always gives the same bytes on disk.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// The only serializer a caller can supply; the other three are always created here.
    /// </summary>
    private readonly ScreenMetaMlSerializer _screens;
    private readonly ComponentMetaMlSerializer _components = new();
    private readonly TagMetaMlSerializer _tags = new();
    private readonly ProjectMetaMlSerializer _projects = new();

    public ProjectDirectoryService(ScreenMetaMlSerializer? screens = null)
    {
        _screens = screens ?? new ScreenMetaMlSerializer();
    }

    /// <summary>Creates an unsaved project with an empty default screen sized by the project style.</summary>
    public ProjectWorkspace Create(string id, string name)
    {
        var project = new MetaProject(id, name);
        project.Screens.Add(new ScreenDefinition(project.DefaultScreenId, "Main", project.Style.ScreenWidth, project.Style.ScreenHeight)
        {
            GridSize = project.Style.GridSize,
            BackgroundColor = project.Style.ScreenBackground
        });
        // The empty path marks the workspace as unsaved; SaveAsync throws until ProjectFilePath is
        // set.
        return new ProjectWorkspace(project, string.Empty);
    }

    /// <summary>Loads a project folder, or the folder of the given <c>project.xml</c>, migrates and validates it.</summary>
    public async Task<ProjectLoadResult> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A folder path gets project.xml appended; any other path is taken as the project file
        // itself, whatever its name. For example, an existing folder p resolves to p/project.xml.
        var projectFile = Path.GetFullPath(Directory.Exists(path) ? Path.Combine(path, ProjectFileName) : path);
        var directory = Path.GetDirectoryName(projectFile)!;
        var diagnostics = new List<ProjectFileDiagnostic>();
        if (!File.Exists(projectFile))
        {
            // Nothing else is read when the project file is missing, so this is the only
            // diagnostic.
            diagnostics.Add(new("PROJ001", DiagnosticSeverity.Error, "The project file does not exist.", projectFile));
            return new ProjectLoadResult(null, diagnostics);
        }

        // Add copies the parser's diagnostics with this file's path and returns the value only on
        // success, so a failed parse stops the load here.
        var project = Add(diagnostics, projectFile, _projects.Parse(await File.ReadAllTextAsync(projectFile, cancellationToken)));
        if (project is null)
        {
            return new ProjectLoadResult(null, diagnostics);
        }

        // Object id -> file, so that model diagnostics name the file that holds the object.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var folder in DefinitionFolders)
        {
            var folderPath = Path.Combine(directory, folder);
            if (!Directory.Exists(folderPath)) continue;
            // Ordinal order keeps both the diagnostics and the Screens list in the same order on
            // every file system.
            foreach (var file in Directory.GetFiles(folderPath, "*.xml").Order(StringComparer.Ordinal))
            {
                var source = await File.ReadAllTextAsync(file, cancellationToken);
                // Files in components and faceplates both go through the component serializer; the
                // parsed type decides the list, whatever the folder.
                if (folder == "screens")
                {
                    if (Add(diagnostics, file, _screens.Parse(source)) is not { } screen) continue;
                    project.Screens.Add(screen);
                    // TryAdd keeps the first file, so an id that appears in two files maps to the
                    // file read earlier.
                    files.TryAdd(screen.Id, file);
                    foreach (var node in screen.Nodes) files.TryAdd(node.Id, file);
                    foreach (var variable in screen.HmiVariables) files.TryAdd(variable.Id, file);
                }
                else
                {
                    if (Add(diagnostics, file, _components.Parse(source)) is not { } component) continue;
                    if (component is FaceplateDefinition faceplate) project.Faceplates.Add(faceplate);
                    else project.Components.Add(component);
                    files.TryAdd(component.Id, file);
                    foreach (var node in component.Nodes) files.TryAdd(node.Id, file);
                }
            }
        }

        var tagsFile = Path.Combine(directory, TagsFileName);
        // tags.xml is optional; if it fails to parse, no tags are added but its error diagnostics
        // still block the load.
        if (File.Exists(tagsFile) && Add(diagnostics, tagsFile, _tags.Parse(await File.ReadAllTextAsync(tagsFile, cancellationToken))) is { } tags)
        {
            foreach (var tag in tags)
            {
                project.Tags.Add(tag);
                files.TryAdd(tag.Id, tagsFile);
            }
        }

        // Migration runs even after parse errors; a failure only adds PROJ002.
        var migration = ProjectSchemaMigrationPipeline.Migrate(project, project.SourceSchemaVersion);
        if (!migration.Success)
        {
            diagnostics.Add(new("PROJ002", DiagnosticSeverity.Error, migration.Error ?? "The project schema could not be migrated.", projectFile));
        }

        // The workspace is built before validation so that asset paths resolve against this
        // project's folder.
        var workspace = new ProjectWorkspace(project, projectFile);
        foreach (var asset in project.Assets)
        {
            string? assetPath = null;
            // A path outside the folder throws here and gives PROJ003; assetPath then stays null,
            // so no PROJ004 is added for the same asset.
            try { assetPath = workspace.GetAssetSourcePath(asset); }
            catch (InvalidOperationException exception)
            {
                diagnostics.Add(new("PROJ003", DiagnosticSeverity.Error, exception.Message, projectFile));
            }
            if (assetPath is not null && !File.Exists(assetPath))
            {
                diagnostics.Add(new("PROJ004", DiagnosticSeverity.Error, $"Asset '{asset.Id}' file '{asset.RelativePath}' does not exist.", projectFile));
            }
        }

        // A file that did not parse leaves the model incomplete; its cross-references are not checked.
        var complete = diagnostics.All(item => item.Severity != DiagnosticSeverity.Error);
        // When the model is incomplete, this loops over an empty collection and no model finding
        // is reported.
        foreach (var item in complete ? ProjectModelValidator.Validate(project) : [])
        {
            // A finding whose object id has no recorded file, or no id at all, is reported against
            // project.xml.
            var diagnostic = new ProjectFileDiagnostic(
                item.Code,
                item.Severity,
                item.Message,
                item.ObjectId is not null && files.TryGetValue(item.ObjectId, out var file) ? file : projectFile);
            // Screen checks run again inside the project check; report each finding once.
            if (!diagnostics.Any(existing => existing.Code == diagnostic.Code && existing.Message == diagnostic.Message && existing.FilePath == diagnostic.FilePath))
            {
                // A finding counts as a duplicate only when code, message and file path all match.
                diagnostics.Add(diagnostic);
            }
        }

        // A load with only warnings returns the workspace; any error returns null, and the
        // diagnostics are returned in both cases.
        return diagnostics.Any(item => item.Severity == DiagnosticSeverity.Error)
            ? new ProjectLoadResult(null, diagnostics)
            : new ProjectLoadResult(workspace, diagnostics);
    }

    /// <summary>
    /// Writes the project to the folder of <see cref="ProjectWorkspace.ProjectFilePath"/>. The same project
    /// always gives the same bytes, and the files of screens, components and faceplates that no longer
    /// exist are removed.
    /// </summary>
    public async Task SaveAsync(ProjectWorkspace workspace, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        if (string.IsNullOrWhiteSpace(workspace.ProjectFilePath))
        {
            throw new InvalidOperationException("The project has no project file yet; set ProjectFilePath before saving.");
        }

        var project = workspace.Project;
        // Derived from ProjectFilePath, so the files land next to whatever project file the
        // workspace names.
        var directory = workspace.ProjectDirectory;
        // Serialize everything first: an invalid object throws before any file is touched.
        var content = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            [Path.GetFileName(workspace.ProjectFilePath)] = _projects.Serialize(project),
            [TagsFileName] = _tags.Serialize(project.Tags)
        };
        // Add throws ArgumentException on two screens with the same id, and FileOf throws on an id
        // unfit as a file name; both happen before any write.
        foreach (var screen in project.Screens) content.Add(FileOf("screens", screen.Id), _screens.Serialize(screen));
        foreach (var component in project.Components) content.Add(FileOf("components", component.Id), _components.Serialize(component));
        foreach (var faceplate in project.Faceplates) content.Add(FileOf("faceplates", faceplate.Id), _components.Serialize(faceplate));

        // The sorted map writes files in the same ordinal order on every save.
        foreach (var (relative, text) in content)
        {
            var path = Path.Combine(directory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Unchanged files are left alone, so their timestamps survive a save; this costs one
            // read of each existing file.
            if (!File.Exists(path) || await File.ReadAllTextAsync(path, cancellationToken) != text)
            {
                await File.WriteAllTextAsync(path, text, Utf8, cancellationToken);
            }
        }

        // Any *.xml in these folders without a map entry is deleted, including files the user
        // added by hand.
        foreach (var folder in DefinitionFolders)
        {
            var folderPath = Path.Combine(directory, folder);
            if (!Directory.Exists(folderPath)) continue;
            foreach (var file in Directory.GetFiles(folderPath, "*.xml"))
            {
                // The key is rebuilt with '/' to match FileOf; the lookup is ordinal, so a file
                // name that differs only in letter case is deleted.
                if (!content.ContainsKey(folder + "/" + Path.GetFileName(file))) File.Delete(file);
            }
        }
    }

    /// <summary>
    /// GetFileName differs from the id when the id holds a directory separator; for example, "a/b"
    /// gives "b", so it throws.
    /// </summary>
    private static string FileOf(string folder, string id)
    {
        if (string.IsNullOrWhiteSpace(id) || Path.GetFileName(id) != id || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidOperationException($"Id '{id}' cannot be used as a file name.");
        }
        // A forward slash is used so the same key works with the ContainsKey check above;
        // Path.Combine accepts it as a separator.
        return folder + "/" + id + ".xml";
    }

    private static T? Add<T>(ICollection<ProjectFileDiagnostic> diagnostics, string file, MetaMlParseResult<T> result)
    {
        foreach (var item in result.Diagnostics)
        {
            diagnostics.Add(new(item.Code, item.Severity, item.Message, file, item.Line, item.Column));
        }
        // On failure this returns default, which is null for the reference types parsed here.
        return result.IsSuccess ? result.Value : default;
    }
}
