using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace DrareTor.Agent.Contracts;

/// <summary>
/// The DrareTor block written into <c>AGENTS.md</c> in a project folder.
///
/// <para>
/// <c>AGENTS.md</c> is the one instruction file every supported agent reads
/// from a workspace. The block is delimited by markers and preserves
/// whatever else is in the file byte-for-byte: the engineer may also keep
/// their own project instructions there.
/// </para>
///
/// <para>
/// <see cref="Apply"/> is string-only and free of I/O, so every caller
/// produces exactly the same block.
/// </para>
/// </summary>
public static class AgentInstructions
{
    /// <summary>Version of the block. Bump when the block changes.</summary>
    public const int CurrentVersion = 2;

    public const string BeginMarker = "<!-- DrareTor managed instructions begin -->";
    public const string EndMarker = "<!-- DrareTor managed instructions end -->";

    public static string Block { get; } = string.Join(
        '\n',
        [
            BeginMarker,
            "",
            "This is a DrareTor project.",
            "",
            "For reading and changing the SCADA project model, use the `draretor` MCP server.",
            "",
            "Before work:",
            "",
            "1. Call GetProjectSummary and check that the project id and project root it returns are this workspace.",
            "2. Read what you need with the MCP read tools (tree, tags, devices, screens, components).",
            "3. Make changes only inside a change set: BeginChangeSet, then the write tools.",
            "4. ValidateChangeSet, then BuildProject.",
            "5. SubmitChangeSet, and then stop.",
            "",
            "After submitting:",
            "",
            "- Do not apply the change set. Only an engineer applies or rejects it.",
            "- Do not tell the engineer to open a window, find the change set, refresh a list or change any setting.",
            "  DrareTor Studio shows submitted work by itself: the engineer sees a review of it and decides there.",
            "- Do not describe a change as done, or as visible in the product, before the engineer has applied it.",
            "",
            "Workspace hygiene:",
            "",
            "- Do not create scratch files in this folder: no helper or MCP session scripts, no command dumps, no temporary",
            "  JSON payloads, no execution artifacts. A project folder is the engineer's, and DrareTor writes only the",
            "  model files it owns.",
            "- Use your own temporary or scratch location for anything you need while working, and keep only what the",
            "  engineer asked for as a project deliverable in this folder.",
            "",
            "Do not edit DrareTor-managed model files (project, screen, tag, device, component and faceplate XML) with",
            "filesystem tools during normal engineering work: those files are written by DrareTor, and a change made",
            "behind its back is not reviewed, not validated and not versioned with the project model.",
            "",
            "Other files in this folder вЂ” documentation, source materials, images вЂ” are ordinary workspace files and may be",
            "used normally.",
            "",
            EndMarker,
        ]);

    /// <summary>True when the content already carries the DrareTor block.</summary>
    public static bool HasBlock(string? content) =>
        content is not null &&
        content.Contains(BeginMarker, StringComparison.Ordinal) &&
        content.Contains(EndMarker, StringComparison.Ordinal);

    /// <summary>
    /// <paramref name="content"/> with the block put in its place: replaced
    /// where one exists, and otherwise appended after a blank line that is
    /// added only where one is missing (so the engineer's file is never
    /// edited around the block).
    /// </summary>
    public static string Apply(string? content)
    {
        var existing = content ?? string.Empty;
        var lineEnding = existing.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var block = lineEnding == "\n"
            ? Block
            : Block.Replace("\n", lineEnding, StringComparison.Ordinal);

        if (!HasBlock(existing))
        {
            if (existing.Length == 0)
            {
                return block + lineEnding;
            }

            var separator = existing.EndsWith(lineEnding + lineEnding, StringComparison.Ordinal)
                ? string.Empty
                : existing.EndsWith(lineEnding, StringComparison.Ordinal)
                    ? lineEnding
                    : lineEnding + lineEnding;
            return existing + separator + block + lineEnding;
        }

        var start = existing.IndexOf(BeginMarker, StringComparison.Ordinal);
        var end = existing.IndexOf(EndMarker, start, StringComparison.Ordinal) + EndMarker.Length;
        return existing[..start] + block + existing[end..];
    }

    /// <summary>
    /// Writes the block into <c>&lt;folder&gt;/AGENTS.md</c>, but only when
    /// <paramref name="force"/> is set, the workspace has never been stamped,
    /// or the block already present is an older one. A missing or unreadable
    /// context file counts as never stamped, so a project folder from an
    /// older connector still gets its instructions. Returns false only when
    /// the folder is missing or the file could not be written.
    /// </summary>
    public static bool TryEnsure(string workspaceRoot, bool force, out string error, out bool written)
    {
        error = string.Empty;
        written = false;

        try
        {
            if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            {
                error = "The project folder does not exist.";
                return false;
            }

            var stampedVersion = AgentProjectWorkspace.Read(workspaceRoot)?.InstructionsVersion ?? 0;
            var path = Path.Combine(workspaceRoot, "AGENTS.md");
            var existing = File.Exists(path) ? File.ReadAllText(path) : null;
            var hasBlock = HasBlock(existing);

            if (!force && stampedVersion > 0 && !hasBlock)
            {
                return true;
            }

            if (!force && stampedVersion >= CurrentVersion && hasBlock)
            {
                return true;
            }

            var updated = Apply(existing);
            if (!string.Equals(existing, updated, StringComparison.Ordinal))
            {
                File.WriteAllText(path, updated, new UTF8Encoding(false));
                written = true;
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            error = exception.Message;
            return false;
        }
    }
}
