/*
 * Activation reports success, an HRESULT code and a message in one tuple.
 */
namespace DrareTor.Studio.Services.Ai;

public interface IPackagedApplicationLauncher
{
    (bool Succeeded, int HResult, string Message) Activate(
        string appUserModelId,
        string? arguments = null);
}
