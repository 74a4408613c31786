/*
 * Reads and rewrites a single TOML table in a per-user configuration file by plain line matching,
 * without parsing the rest of the file. ResolveConfigPath chooses the file. FindSection locates
 * the draretor table under any of three header spellings, and ReadCommand pulls its command string
 * out through ParseString. Inspect and IsRegistered compare that command with a connector path
 * through SamePath, and Inspect also accepts a connector whose contract assembly has the same hash
 * as the one loaded here. Register removes the old table, appends a new one built by SectionText
 * and TomlString, and writes the file through a temporary copy.
 */
using System.Security.Cryptography;
using System.Text;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Codex;

/// <summary>
/// The DrareTor connector entry in Codex's own per-user configuration (<c>config.toml</c>).
/// </summary>
/// <remarks>
/// Codex starts an MCP server from a <c>[mcp_servers.&lt;name&gt;]</c> table with a
/// <c>command</c>. Only that one table is read and written here, as text: every other
/// line of the user's file stays exactly as it was.
/// </remarks>
public static class CodexRegistration
{
    /// <summary>The server name Codex knows the connector by.</summary>
    public const string ServerName = "draretor";

    /// <summary>The variable Codex itself reads for its home folder.</summary>
    public const string HomeVariable = "CODEX_HOME";

    /// <summary>
    /// File looked for beside the registered connector to decide whether that connector shares this
    /// Studio's contract.
    /// </summary>
    private const string ContractAssemblyName = "DrareTor.Agent.Contracts.dll";

    /// <summary>
    /// TOML allows a bare, double-quoted or single-quoted key, so all three spellings of the header
    /// count as the entry; Register writes only the first.
    /// </summary>
    private static readonly string[] SectionHeaders =
    [
        "[mcp_servers." + ServerName + "]",
        "[mcp_servers.\"" + ServerName + "\"]",
        "[mcp_servers.'" + ServerName + "']",
    ];

    /// <summary><c>$CODEX_HOME/config.toml</c>, else <c>~/.codex/config.toml</c>.</summary>
    public static string ResolveConfigPath()
    {
        // A blank variable is treated the same as an unset one.
        var home = Environment.GetEnvironmentVariable(HomeVariable);
        if (string.IsNullOrWhiteSpace(home))
        {
            home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        }

        return Path.Combine(home, "config.toml");
    }

    /// <summary>True when the entry's command is exactly <paramref name="connector"/>.</summary>
    public static bool IsRegistered(string connector, string configPath)
    {
        // Section presence and read errors are discarded here, so a missing or unreadable file
        // just means not registered.
        var command = ReadCommand(configPath, out _, out _);
        return !string.IsNullOrWhiteSpace(connector) && command is not null && SamePath(command, connector);
    }

    /// <summary>True when the file holds a DrareTor connector entry, whatever it starts.</summary>
    public static bool HasConnectorSection(string configPath)
    {
        ReadCommand(configPath, out var hasSection, out _);
        return hasSection;
    }

    /// <summary>
    /// Whether Codex starts a connector on this Studio's tool contract: the registered
    /// command is <paramref name="connector"/> itself, or a connector whose contract
    /// assembly is the one this Studio was built with.
    /// </summary>
    public static ConnectorRegistrationInspection Inspect(string? connector, string? configPath = default)
    {
        // A blank path is treated as not given.
        var path = string.IsNullOrWhiteSpace(configPath) ? ResolveConfigPath() : configPath;
        var contract = AgentContractIdentity.Current;
        var command = ReadCommand(path, out var hasSection, out var error);
        // A read failure is reported as Unreadable, which keeps it distinct from a file that has
        // no entry.
        if (error is not null)
        {
            return new ConnectorRegistrationInspection(ConnectorRegistrationStatus.Unreadable, path, null, contract, error);
        }

        if (!hasSection)
        {
            return new ConnectorRegistrationInspection(ConnectorRegistrationStatus.NotRegistered, path, null, contract);
        }

        // A section without a command, or one whose command points at a different connector with a
        // different contract assembly, is RegisteredOutdated.
        var current = command is not null
                      && ((!string.IsNullOrWhiteSpace(connector) && SamePath(command, connector))
                          || OnThisContract(command));
        return new ConnectorRegistrationInspection(
            current ? ConnectorRegistrationStatus.Registered : ConnectorRegistrationStatus.RegisteredOutdated,
            path,
            command,
            contract);
    }

    /// <summary>
    /// Points Codex's DrareTor entry at <paramref name="connector"/>, adding the entry or
    /// replacing the one there. The rest of the file is kept line for line.
    /// </summary>
    public static CodexRegistrationResult Register(string connector, string configPath)
    {
        // A connector path that does not exist is refused before the file is touched.
        if (string.IsNullOrWhiteSpace(connector) || !File.Exists(connector))
        {
            return new CodexRegistrationResult(false, false, configPath, connector,
                "The DrareTor connector was not found, so Codex was not configured.");
        }

        // Writes an absolute path, so a relative argument is resolved now against this process's
        // current directory.
        var section = SectionText(Path.GetFullPath(connector));
        try
        {
            // CRLF is normalised to LF so that lines split cleanly; the file is written back with
            // the platform's newline, so its line endings can change on a rewrite.
            var lines = File.Exists(configPath)
                ? File.ReadAllText(configPath).Replace("\r\n", "\n").Split('\n').ToList()
                : new List<string>();

            // An entry that already names this connector leaves the file untouched and is reported
            // as not changed.
            if (FindSection(lines, out var start, out var end)
                && ReadCommand(lines, start, end) is { } existing
                && SamePath(existing, connector))
            {
                return new CodexRegistrationResult(true, false, configPath, section,
                    "Codex already starts the DrareTor connector from " + existing + ".");
            }

            // FindSection stops before the blank lines after the entry; those lines are taken here
            // as well, so removing the entry leaves no gap.
            if (FindSection(lines, out start, out end))
            {
                while (end < lines.Count && lines[end].Trim().Length == 0)
                {
                    end++;
                }

                lines.RemoveRange(start, end - start);
            }

            // Trailing blank lines are trimmed and one separator is added, so the new table
            // follows the last content after exactly one blank line. Example: lines 'x', '', ''
            // become 'x', '', then the table, then a final empty line.
            while (lines.Count > 0 && lines[^1].Trim().Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }

            lines.AddRange(section.Split('\n'));
            lines.Add(string.Empty);

            // The configuration folder may not exist yet.
            var directory = Path.GetDirectoryName(Path.GetFullPath(configPath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The file is written beside the configuration and then moved over it, so a write that
            // fails part way leaves the original file as it was.
            var temporary = configPath + ".draretor.tmp";
            // UTF-8 without a byte-order mark.
            File.WriteAllText(temporary, string.Join(Environment.NewLine, lines), new UTF8Encoding(false));
            File.Move(temporary, configPath, overwrite: true);
            return new CodexRegistrationResult(true, true, configPath, section,
                "Codex now starts the DrareTor connector from " + connector + ".");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The result carries the exception message in the position that otherwise holds the
            // section text.
            return new CodexRegistrationResult(false, false, configPath, exception.Message,
                "Codex's configuration could not be written: " + exception.Message);
        }
    }

    /// <summary>
    /// Example: a connector at C:\S\c.exe gives the three lines [mcp_servers.draretor], command =
    /// 'C:\S\c.exe' and args = [].
    /// </summary>
    private static string SectionText(string connector) => string.Join(
        "\n",
        SectionHeaders[0],
        "command = " + TomlString(connector),
        "args = []");

    /// <summary>
    /// Returns null for a blank path, a missing file or a missing section; hasSection tells the
    /// last two apart, and error is set only on IOException or UnauthorizedAccessException.
    /// </summary>
    private static string? ReadCommand(string configPath, out bool hasSection, out string? error)
    {
        hasSection = false;
        error = null;
        try
        {
            if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
            {
                return null;
            }

            var lines = File.ReadAllText(configPath).Replace("\r\n", "\n").Split('\n').ToList();
            if (!FindSection(lines, out var start, out var end))
            {
                return null;
            }

            hasSection = true;
            return ReadCommand(lines, start, end);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Scans only the entry's own lines. The first line starting with '[' ends the scan, so a
    /// command key inside a sub-table such as .env is not read, and only the first command key
    /// counts.
    /// </summary>
    private static string? ReadCommand(IReadOnlyList<string> lines, int start, int end)
    {
        for (var index = start + 1; index < end; index++)
        {
            var line = lines[index].Trim();
            if (line.StartsWith('['))
            {
                break;
            }

            var equals = line.IndexOf('=');
            // equals > 0 requires a key before the '='. The key is trimmed, so 'command   = ...'
            // matches, but a quoted key does not.
            if (equals > 0 && line[..equals].Trim() == "command")
            {
                return ParseString(line[(equals + 1)..].Trim());
            }
        }

        return null;
    }

    /// <summary>
    /// The entry's lines: its header up to the next table that is not one of its own
    /// sub-tables (e.g. <c>[mcp_servers.draretor.env]</c>), trailing blank lines excluded.
    /// </summary>
    private static bool FindSection(IReadOnlyList<string> lines, out int start, out int end)
    {
        start = -1;
        end = -1;
        for (var index = 0; index < lines.Count; index++)
        {
            // A header line counts only when, after trimming, it matches one of the three
            // spellings exactly.
            if (SectionHeaders.Contains(lines[index].Trim(), StringComparer.Ordinal))
            {
                start = index;
                break;
            }
        }

        if (start < 0)
        {
            return false;
        }

        end = lines.Count;
        for (var index = start + 1; index < lines.Count; index++)
        {
            var line = lines[index].Trim();
            // A header that extends this one with a dot, e.g. [mcp_servers.draretor.env], stays
            // inside the entry, and any other line starting with '[' ends it. header[..^1] drops
            // the closing bracket before the dot is added.
            if (line.StartsWith('[') && !SectionHeaders.Any(header => line.StartsWith(header[..^1] + ".", StringComparison.Ordinal)))
            {
                end = index;
                break;
            }
        }

        // Trailing blank lines are left outside the entry, but the header line is always kept, so
        // end is at least start + 1.
        while (end > start + 1 && lines[end - 1].Trim().Length == 0)
        {
            end--;
        }

        return true;
    }

    private static string TomlString(string value)
    {
        // TOML literal strings in single quotes keep backslashes as they are, which suits Windows
        // paths; only a value containing a single quote or a newline needs the escaped
        // double-quoted form.
        if (!value.Contains('\'') && !value.Contains('\n'))
        {
            return "'" + value + "'";
        }

        var builder = new StringBuilder("\"");
        foreach (var character in value)
        {
            builder.Append(character switch
            {
                '\\' => "\\\\",
                '"' => "\\\"",
                '\n' => "\\n",
                '\t' => "\\t",
                _ => character.ToString(),
            });
        }

        return builder.Append('"').ToString();
    }

    private static string? ParseString(string text)
    {
        // Literal string: the value is everything up to the next single quote, with no escapes; an
        // unclosed one yields null.
        if (text.Length >= 2 && text[0] == '\'')
        {
            var close = text.IndexOf('\'', 1);
            return close > 0 ? text[1..close] : null;
        }

        // Anything that is neither quoted form, such as a bare word or an array, is not a command
        // string.
        if (text.Length < 2 || text[0] != '"')
        {
            return null;
        }

        var builder = new StringBuilder();
        for (var index = 1; index < text.Length; index++)
        {
            var character = text[index];
            // The first unescaped double quote ends the value, and any text after it, such as a
            // comment, is ignored.
            if (character == '"')
            {
                return builder.ToString();
            }

            // A backslash that is the very last character is kept as a literal character.
            if (character != '\\' || index + 1 >= text.Length)
            {
                builder.Append(character);
                continue;
            }

            // The escapes n, t, r and a four-digit u are decoded, and any other escaped character,
            // including a quote or a backslash, stands for itself. Example: the text "C:\\a"
            // yields C:\a.
            var escape = text[++index];
            switch (escape)
            {
                case 'n': builder.Append('\n'); break;
                case 't': builder.Append('\t'); break;
                case 'r': builder.Append('\r'); break;
                // index + 4 < text.Length requires four hex digits plus at least one more
                // character after them.
                case 'u' when index + 4 < text.Length:
                    builder.Append((char)Convert.ToInt32(text.Substring(index + 1, 4), 16));
                    index += 4;
                    break;
                default: builder.Append(escape); break;
            }
        }

        // No closing quote means no value.
        return null;
    }

    /// <summary>
    /// Paths are compared after resolving them to full paths and without regard to case; if
    /// GetFullPath rejects either one, the raw texts are compared case-insensitively instead.
    /// </summary>
    private static bool SamePath(string first, string second)
    {
        try
        {
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The registered connector carries the contract assembly this Studio runs on.</summary>
    private static bool OnThisContract(string command)
    {
        // Both the command file and the contract assembly beside it must exist. The SHA-256 of
        // that assembly is compared with the one this process loaded, so a connector from the same
        // build matches even from another folder.
        try
        {
            var folder = Path.GetDirectoryName(command);
            var own = typeof(AgentContractIdentity).Assembly.Location;
            if (!File.Exists(command) || string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(own))
            {
                return false;
            }

            var registered = Path.Combine(folder, ContractAssemblyName);
            return File.Exists(registered) && string.Equals(Hash(registered), Hash(own), StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the whole file and returns its SHA-256 digest as uppercase hex; both sides use the
    /// same format, so an ordinal comparison is enough.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
