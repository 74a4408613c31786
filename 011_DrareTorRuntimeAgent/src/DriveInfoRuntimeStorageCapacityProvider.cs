/*
 * Reports the free bytes on the volume holding a path by making the path absolute, taking its root
 * and asking DriveInfo; a blank root throws IOException.
 */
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

        return new DriveInfo(root).AvailableFreeSpace;
    }
}
