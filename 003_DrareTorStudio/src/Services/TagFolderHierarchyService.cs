/*
 * Places OPC UA tags into Tags-area folders that mirror their browse path, with every segment but
 * the last becoming a nested folder. Existing folders for the same device and connection are
 * reused when they match by parent and name; missing ones are created with ids derived from the
 * connection and path. The migration applies this to each OPC UA connection's tags that have no
 * folder yet and adds the new folders to the project.
 */
using System.Security.Cryptography;
using System.Text;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

public static class TagFolderHierarchyService
{
    /// <summary>
    /// Sets FolderId on each nested OPC UA tag and returns only newly created folders. These are
    /// not added to existingFolders, so the caller must add them. Example: "Objects/Plant/Temp"
    /// reuses or creates Objects, then Plant under it, and the tag gets Plant's id.
    /// </summary>
    public static IReadOnlyList<ProjectFolderDefinition> AssignOpcUaFolders(
        IEnumerable<ProjectFolderDefinition> existingFolders,
        string deviceId,
        string connectionId,
        IEnumerable<TagDefinition> tags)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);

        var folders = existingFolders.ToList();
        var created = new List<ProjectFolderDefinition>();
        var lookup = folders.Where(folder => folder.Area == ProjectFolderArea.Tags &&
                string.Equals(folder.DeviceId, deviceId, StringComparison.Ordinal) &&
                string.Equals(folder.ConnectionId, connectionId, StringComparison.Ordinal))
            .GroupBy(folder => new FolderKey(folder.ParentId, folder.Name))
            .ToDictionary(group => group.Key, group => group.First());

        foreach (var tag in tags.Where(tag => tag.Protocol == TagProtocol.OpcUa))
        {
            var parts = SplitBrowsePath(tag.OpcBrowsePath);
            // Tags with zero or one segment stay at the root and their FolderId is left unchanged.
            if (parts.Length <= 1) continue;
            string? parentId = null;
            var path = new List<string>();
            foreach (var part in parts.Take(parts.Length - 1))
            {
                path.Add(part);
                var key = new FolderKey(parentId, part);
                if (!lookup.TryGetValue(key, out var folder))
                {
                    folder = new ProjectFolderDefinition(CreateFolderId(connectionId, path), part, ProjectFolderArea.Tags)
                    {
                        DeviceId = deviceId,
                        ConnectionId = connectionId,
                        ParentId = parentId,
                        Order = created.Count
                    };
                    folders.Add(folder);
                    created.Add(folder);
                    lookup.Add(key, folder);
                }

                parentId = folder.Id;
            }

            tag.FolderId = parentId;
        }

        return created;
    }

    public static bool MigrateUnassignedOpcUaFolders(MetaProject project)
    {
        var changed = false;
        foreach (var connection in project.Connections.Where(connection => connection.Protocol == TagProtocol.OpcUa))
        {
            // Falls back to the first device that points at this connection when the connection
            // names no device that can be found.
            var device = project.FindDevice(connection.DeviceId ?? string.Empty) ??
                project.Devices.FirstOrDefault(candidate => candidate.ConnectionId == connection.Id);
            if (device == null) continue;
            var tags = project.Tags.Where(tag => tag.Protocol == TagProtocol.OpcUa &&
                string.Equals(tag.DeviceId, device.Id, StringComparison.Ordinal) &&
                (string.Equals(tag.ConnectionId, connection.Id, StringComparison.Ordinal) ||
                 string.IsNullOrWhiteSpace(tag.ConnectionId) && device.ConnectionId == connection.Id) &&
                string.IsNullOrWhiteSpace(tag.FolderId) &&
                SplitBrowsePath(tag.OpcBrowsePath).Length > 1).ToArray();
            if (tags.Length == 0) continue;
            foreach (var folder in AssignOpcUaFolders(project.Folders, device.Id, connection.Id, tags))
                project.Folders.Add(folder);
            // Set whenever tags were assigned, even if every folder already existed.
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Splits on both slash kinds, trims segments and drops empty ones, so " A//B \C" becomes [A,
    /// B, C] and null becomes [].
    /// </summary>
    internal static string[] SplitBrowsePath(string? browsePath) => (browsePath ?? string.Empty)
        .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Hashes the connection id and joined path with SHA-256 and keeps the first 10 bytes as 20
    /// lowercase hex characters. The same connection and path always give the same id.
    /// </summary>
    private static string CreateFolderId(string connectionId, IReadOnlyList<string> path)
    {
        var fingerprint = connectionId + "\n" + string.Join("/", path);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint));
        return "folder_opc_" + Convert.ToHexString(bytes.AsSpan(0, 10)).ToLowerInvariant();
    }

    /// <summary>
    /// Value equality with ordinal string comparison, where a null ParentId marks a root folder.
    /// </summary>
    private readonly record struct FolderKey(string? ParentId, string Name);
}
