/*
 * Finds the discovery directory and loads each bridge*.json file there as a BridgeRecord, keeping
 * one record per InstanceId and returning them newest first. A failure on the directory yields an
 * empty list, while a failure on a single file skips only that file.
 */
using System.Text.Json;

namespace DrareTor.Agent.Connector;

// Reads the bridge records directly from the discovery directory.
internal sealed class DiscoveryReader
{
    private readonly string _directory;

    public DiscoveryReader(string directory) => _directory = directory;

    public static string DefaultDirectory()
    {
        // A non-blank override is returned as given, without checking that it exists; Read copes
        // with a missing directory.
        var configured = Environment.GetEnvironmentVariable("DRARETOR_AGENT_DISCOVERY_DIR");
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "DrareTor", "agent");
    }

    public string DirectoryPath => _directory;

    public IReadOnlyList<BridgeRecord> Read()
    {
        try
        {
            if (!Directory.Exists(_directory)) return Array.Empty<BridgeRecord>();
            var collected = new List<BridgeRecord>();
            // Web defaults match the camelCase JSON names to the record's parameters without
            // regard to case.
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            foreach (var file in Directory.GetFiles(_directory, "bridge*.json"))
            {
                try
                {
                    var record = JsonSerializer.Deserialize<BridgeRecord>(File.ReadAllText(file), options);
                    // Only a blank Endpoint is rejected here; the other fields are accepted as
                    // read.
                    if (record is null || string.IsNullOrWhiteSpace(record.Endpoint)) continue;
                    // The first file read for an InstanceId wins, and GetFiles gives no order
                    // guarantee, so the kept duplicate need not be the newest one.
                    if (collected.Any(existing => existing.InstanceId == record.InstanceId)) continue;
                    collected.Add(record);
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // One unreadable bridge record must not hide the others; discovery stays best effort.
                }
            }
            // Sorting happens after deduplication, so among distinct instances the latest
            // StartedAtUtc comes first.
            return collected.OrderByDescending(record => record.StartedAtUtc).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<BridgeRecord>();
        }
    }
}
