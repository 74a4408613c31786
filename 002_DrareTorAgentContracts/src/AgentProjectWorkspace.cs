using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrareTor.Agent.Contracts;

/// <summary>
/// Reading and writing of the project context a project folder carries.
///
/// <para>
/// The stamp exists for the connector, not the user: it says which project
/// the folder belongs to, and it can say <i>no</i> project as confidently as
/// it says which.
/// </para>
///
/// <para>
/// Read errors on an existing file are treated as "no context" rather than
/// failures. Writes go through a temp file and a move.
/// </para>
/// </summary>
public static class AgentProjectWorkspace
{
    /// <summary>Format revision of the context file itself.</summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Connector contract the current context shape was written for. Raise
    /// this only when the shape changes in a breaking way; additive fields do
    /// not need it.
    /// </summary>
    public const int ContractVersion = 1;

    public const string DirectoryName = ".draretor";
    public const string ContextFileName = "agent-context.json";

    /// <summary>
    /// The instructions file agents read from a project folder.
    /// </summary>
    public const string InstructionsFileName = "AGENTS.md";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string ContextPath(string workspaceRoot) => Path.Combine(workspaceRoot, DirectoryName, ContextFileName);

    /// <summary>
    /// The context of one folder, or null when it carries none (or one this
    /// connector cannot read). This is deliberately not an ancestor search:
    /// see <see cref="FindFrom"/> for that.
    /// </summary>
    public static AgentProjectContext? Read(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return null;
        }

        try
        {
            var path = ContextPath(workspaceRoot);
            if (!File.Exists(path))
            {
                return null;
            }

            var context = JsonSerializer.Deserialize<AgentProjectContext>(File.ReadAllText(path), JsonOptions);
            if (context is null || string.IsNullOrWhiteSpace(context.ProjectId))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(context.ProjectFile))
            {
                return null;
            }

            return context with
            {
                WorkspaceRoot = AgentWorkspacePath.Canonicalize(workspaceRoot) ?? workspaceRoot,
            };
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Corrupt or unreadable context is treated as no context.
            return null;
        }
    }

    /// <summary>
    /// Searches <paramref name="path"/> (or the folder holding it) and its
    /// ancestors, up to <paramref name="maximumDepth"/> folders, for a project
    /// context. Stops at a filesystem root. Without the cap, a workspace
    /// nested in a profile or temp directory could adopt the project of an
    /// unrelated ancestor.
    /// </summary>
    public static AgentProjectContext? FindFrom(string path, int maximumDepth = 24)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string? directory;
        try
        {
            directory = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return null;
            }

            // Make the path absolute before walking ancestors.
            directory = Path.GetFullPath(directory);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        for (var depth = 0; depth < maximumDepth && directory is not null; depth++)
        {
            var context = Read(directory);
            if (context is not null)
            {
                return context;
            }

            var parent = Path.GetDirectoryName(directory);
            if (string.Equals(parent, directory, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            directory = parent;
        }

        return null;
    }

    /// <summary>
    /// Writes the context, creating <c>.draretor</c> as needed, and skips the
    /// write entirely when the file already carries this identity so opening a
    /// project never churns a file under version control. Returns false (with
    /// <paramref name="error"/> set) only when the folder is missing or not
    /// writable.
    /// </summary>
    public static bool TryWrite(string workspaceRoot, string projectId, string projectFilePath, string? displayName, out string error, int instructionsVersion = 0)
    {
        error = string.Empty;

        try
        {
            if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            {
                error = "The project folder does not exist.";
                return false;
            }

            var relative = Path.GetRelativePath(Path.GetFullPath(workspaceRoot), Path.GetFullPath(projectFilePath)).Replace('\\', '/');
            var context = new AgentProjectContext(
                SchemaVersion,
                projectId,
                relative,
                string.IsNullOrWhiteSpace(displayName) ? null : displayName,
                ContractVersion,
                instructionsVersion);

            var path = ContextPath(workspaceRoot);
            var serialized = JsonSerializer.Serialize(context, JsonOptions) + Environment.NewLine;
            if (File.Exists(path) && string.Equals(File.ReadAllText(path), serialized, StringComparison.Ordinal))
            {
                return true;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, serialized);
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            error = exception.Message;
            return false;
        }
    }
}
