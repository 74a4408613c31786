using System.Text.Json.Serialization;

namespace DrareTor.Agent.Contracts;

/// <summary>
/// Identity of a project folder.
///
/// <para>
/// Carries only identity: six small fields, no project contents, no MCP or
/// endpoint details and nothing machine-absolute. The connector needs to know
/// which project a folder belongs to; everything else stays behind the
/// Studio's authenticated tenant boundary, which is the single source of
/// truth for what a project contains.
/// </para>
///
/// <para>
/// It is a file on purpose rather than an environment variable: it survives
/// restarts, is visible to anyone opening the folder, and stays in the
/// workspace no matter which launcher started the agent.
/// </para>
///
/// <para>
/// <see cref="ProjectFile"/> may live anywhere on disk. The canonical
/// workspace root is therefore kept outside the serialized context.
/// </para>
/// </summary>
public sealed record AgentProjectContext(
    int SchemaVersion,
    string ProjectId,
    /// <summary>
    /// The project file a folder was stamped against. Written relative to the
    /// folder when the file lives under it, so a checked-in context does not
    /// embed one machine's absolute path.
    /// </summary>
    string ProjectFile,
    string? DisplayName = null,
    /// <summary>
    /// The lowest connector contract this context can be read under.
    /// </summary>
    int MinimumConnectorContractVersion = 1,
    /// <summary>
    /// The block version last written into this folder's <c>AGENTS.md</c>, so
    /// a project created by an older connector is caught up the next time it
    /// is opened without rewriting the file on every launch. Zero marks a
    /// folder that has never been stamped.
    /// </summary>
    int InstructionsVersion = 0)
{
    /// <summary>
    /// Absolute home of this context. Populated by
    /// <see cref="AgentProjectWorkspace.Read"/> from the folder the file was
    /// found in, and never round-tripped through the file.
    /// </summary>
    [JsonIgnore]
    public string WorkspaceRoot { get; init; } = string.Empty;

    /// <summary>
    /// Project file path: <see cref="ProjectFile"/> under
    /// <see cref="WorkspaceRoot"/> when the context has a root, otherwise
    /// <see cref="ProjectFile"/> unchanged.
    /// </summary>
    [JsonIgnore]
    public string ProjectFilePath => string.IsNullOrWhiteSpace(WorkspaceRoot)
        ? ProjectFile
        : Path.Combine(WorkspaceRoot, ProjectFile);

    /// <summary>
    /// True when this connector understands the format version the context
    /// carries.
    /// </summary>
    public bool IsSupportedBy(int contractVersion) => MinimumConnectorContractVersion <= contractVersion;

    /// <summary>
    /// True when the context belongs to the given folder. A project folder
    /// can be copied, and a copied context must not authorize the folder it
    /// originated from.
    /// </summary>
    public bool Matches(string? workspaceRoot) => AgentWorkspacePath.AreSame(WorkspaceRoot, workspaceRoot);
}
