namespace DrareTor.Runtime.Agent;

internal sealed class DriveInfoRuntimeStorageCapacityProvider : IRuntimeStorageCapacityProvider
{
    public long GetAvailableFreeSpace(string path)
    {
        string full = Path.GetFullPath(path);
        string? root = Path.GetPathRoot(full);
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new IOException(
                $"Could not resolve the storage volume for '{path}'.");
        }

        // Windows names a volume by its root; elsewhere the path itself finds its mounted filesystem.
        return new DriveInfo(OperatingSystem.IsWindows() ? root : full).AvailableFreeSpace;
    }
}
