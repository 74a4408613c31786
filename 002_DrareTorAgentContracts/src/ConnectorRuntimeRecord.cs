using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrareTor.Agent.Contracts;

/// <summary>
/// What one live <c>draretor-agent</c> process announces about itself, so a caller can
/// tell a usable connector from one launched by an older build, whose tool list is a
/// snapshot of a different contract. Writers publish <c>connectors/connector.&lt;pid&gt;.json</c>
/// under the agent root; readers call <see cref="LooksAlive"/> and ignore any record for
/// which it is false, so a crashed process can never make the state look occupied.
/// </summary>
public sealed record ConnectorRuntimeRecord(
    int ProcessId,
    int ParentProcessId,
    DateTimeOffset StartedAtUtc,
    string ExecutablePath,
    string ConnectorVersion,
    int ToolCount,
    string ContractFingerprint,
    string? WorkspaceRoot = null,
    string? ExecutableHash = null)
{
    public const string FolderName = "connectors";

    /// <summary>Windows reuses pids, so a liveness probe alone can adopt a stranger as our
    /// connector and then stop it. A live process that started more than this after the
    /// recorded start is taken to be a different process behind the same identifier.</summary>
    private static readonly TimeSpan PidReuseSlack = TimeSpan.FromMinutes(1);

    private static readonly JsonSerializerOptions Format = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static string DirectoryPath(string agentRoot) =>
        Path.Combine(agentRoot, FolderName);

    public static string FilePath(string agentRoot, int processId) =>
        Path.Combine(DirectoryPath(agentRoot), $"connector.{processId}.json");

    /// <summary>Compares only the contract fingerprint; use <see cref="IsCurrentBuild"/>
    /// where the caller holds a hash of the executable it is about to compare.</summary>
    public bool IsCurrent =>
        string.Equals(
            ContractFingerprint,
            AgentContractIdentity.Current.Fingerprint,
            StringComparison.Ordinal);

    /// <summary>The contract fingerprint plus an exact executable hash. With no hash
    /// supplied it degrades to <see cref="IsCurrent"/>.</summary>
    public bool IsCurrentBuild(string? expectedExecutableHash)
    {
        if (!string.IsNullOrWhiteSpace(expectedExecutableHash))
        {
            return IsCurrent &&
                   string.Equals(ExecutableHash, expectedExecutableHash, StringComparison.OrdinalIgnoreCase);
        }

        return IsCurrent;
    }

    /// <summary>SHA-256 of <paramref name="executablePath"/> as hex. Null when the file is
    /// gone or unreadable.</summary>
    public static string? HashOf(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(executablePath);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    public bool LooksAlive()
    {
        if (ProcessId <= 0)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(ProcessId);
            return process.StartTime.ToUniversalTime() <= StartedAtUtc.UtcDateTime + PidReuseSlack;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                          or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>Reads the process's own executable path and requires that it match the one
    /// this record advertised, which also catches a reused pid inside
    /// <see cref="PidReuseSlack"/>. A process whose path cannot be read returns false rather
    /// than assuming a match.</summary>
    public bool MatchesLiveProcess()
    {
        try
        {
            using var process = Process.GetProcessById(ProcessId);
            var path = process.MainModule?.FileName;
            return path is not null &&
                   string.Equals(Path.GetFullPath(path), Path.GetFullPath(ExecutablePath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                          or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    public bool TryWrite(string agentRoot)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath(agentRoot));
            File.WriteAllText(FilePath(agentRoot, ProcessId), JsonSerializer.Serialize(this, Format));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    public static void Remove(string agentRoot, int processId)
    {
        try
        {
            var path = FilePath(agentRoot, processId);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // a leftover record is self-healing: LooksAlive ignores it and the next
            // cleanup pass deletes it, so there is nothing useful to do here.
        }
    }

    /// <summary>Live records only, newest first; a dead process's file is deleted as it is found.</summary>
    public static IReadOnlyList<ConnectorRuntimeRecord> ReadAll(string agentRoot)
    {
        var directory = DirectoryPath(agentRoot);
        var results = new List<ConnectorRuntimeRecord>();
        try
        {
            if (!Directory.Exists(directory))
            {
                return results;
            }

            foreach (var path in Directory.GetFiles(directory, "connector.*.json"))
            {
                ConnectorRuntimeRecord? record = null;
                try
                {
                    record = JsonSerializer.Deserialize<ConnectorRuntimeRecord>(File.ReadAllText(path), Format);
                }
                catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
                {
                    // an unreadable record is treated as dead below; never propagate
                }

                if (record is null || !record.LooksAlive())
                {
                    TryDelete(path);
                    continue;
                }

                results.Add(record);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return results;
        }

        return results.OrderByDescending(record => record.StartedAtUtc).ToArray();
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
