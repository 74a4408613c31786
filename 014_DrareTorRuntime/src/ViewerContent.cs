using System.Text;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime;

/// <summary>
/// The HMI page served at <c>/</c>: the package's viewer shell, which carries its style
/// sheet and script inline because the runtime's content security policy admits inline
/// style and script only.
/// </summary>
public static class ViewerContent
{
    public static string Build(RuntimePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        return package.Files.TryGetValue(package.Manifest.ViewerPath, out byte[]? shell)
            ? Encoding.UTF8.GetString(shell)
            : "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>DrareTor</title></head>" +
              "<body><p>This package carries no HMI viewer.</p></body></html>";
    }
}
