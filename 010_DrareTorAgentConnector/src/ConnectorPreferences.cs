/*
 * Turns one JSON settings file into three flags, returning the all-false Unknown value when the
 * file is missing, cannot be read or is not valid JSON.
 */
using System.Text.Json;

namespace DrareTor.Agent.Connector;

// The user's integration switch, read from integration.json. Absent or
// unreadable means DISABLED.
internal sealed record ConnectorPreferences(
    bool Enabled,
    string? PreferredInstanceId,
    bool AccessRevoked)
{
    public static ConnectorPreferences Unknown { get; } = new(false, null, false);

    public static ConnectorPreferences Read(string directory)
    {
        try
        {
            var path = Path.Combine(directory, "integration.json");
            if (!File.Exists(path)) return Unknown;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // A flag counts only when its property holds the JSON literal true, so "enabled":
            // "true" or 1 reads as false; {"enabled": true} gives Enabled true,
            // PreferredInstanceId null, AccessRevoked false.
            return new ConnectorPreferences(
                root.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True,
                root.TryGetProperty("preferredInstanceId", out var preferred)
                    && preferred.ValueKind == JsonValueKind.String ? preferred.GetString() : null,
                root.TryGetProperty("accessRevoked", out var revoked) && revoked.ValueKind == JsonValueKind.True);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return Unknown;
        }
    }
}
