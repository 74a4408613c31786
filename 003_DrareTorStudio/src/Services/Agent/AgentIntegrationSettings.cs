/*
 * Stores the agent integration preferences as JSON in integration.json under the effective bridge
 * root. Read falls back to the all-off Initial value whenever the file is absent or unreadable.
 * TryWrite replaces the file through a temporary copy and reports IO or access failures as a
 * message instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DrareTor.Studio.Services.Agent;

public sealed record AgentIntegrationPreferences(
    bool Enabled,
    string? PreferredInstanceId,
    bool AccessRevoked,
    DateTimeOffset? EnabledAtUtc,
    DateTimeOffset? RevokedAtUtc,
    string? PreferredClientId = null)
{
    /// <summary>
    /// Default used when nothing usable is stored: disabled, not revoked, no preferred instance or
    /// client, and no timestamps.
    /// </summary>
    public static AgentIntegrationPreferences Initial { get; } = new(
        false,
        null,
        false,
        null,
        null);

    /// <summary>
    /// Revocation overrides enabling, so Enabled true with AccessRevoked true gives false.
    /// </summary>
    public bool AllowsAccess => Enabled && !AccessRevoked;
}

public static class AgentIntegrationSettings
{
    public const string FileName = "integration.json";

    public static string FilePath => Path.Combine(
        AgentBridgeDiscovery.EffectiveRoot,
        FileName);

    public static AgentIntegrationPreferences Read()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return AgentIntegrationPreferences.Initial;
            }

            // A stored JSON literal null deserializes to null and is also mapped to Initial.
            return JsonSerializer.Deserialize<AgentIntegrationPreferences>(
                File.ReadAllText(FilePath),
                AgentJson.Options) ?? AgentIntegrationPreferences.Initial;
        }
        catch (Exception exception) when (exception is
            IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable, inaccessible or malformed files are treated like a missing one, so
            // callers never see these exceptions.
            return AgentIntegrationPreferences.Initial;
        }
    }

    public static bool TryWrite(
        AgentIntegrationPreferences preferences,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        try
        {
            var directory = AgentBridgeDiscovery.EffectiveRoot;
            // Creates the root on the first write and does nothing when it already exists.
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, FileName);
            // The JSON is written completely to a sibling .tmp file first, then moved over the
            // target with overwrite, so the target changes by one rename rather than being
            // rewritten in place.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(preferences, AgentJson.Options));
            File.Move(temporaryPath, path, true);
            error = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException)
        {
            // The exception message is handed back so the caller can show why saving failed.
            error = exception.Message;
            return false;
        }
    }
}
