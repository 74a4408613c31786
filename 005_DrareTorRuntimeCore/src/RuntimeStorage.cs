/*
 * Classifies storage health and abstracts reading volume details for a path.
 */
namespace DrareTor.Runtime.Core;

public enum StorageLevel
{
    Healthy,
    Warning,
    Critical,
}

public interface IStorageProbe
{
    StorageVolume Read(string path);
}
