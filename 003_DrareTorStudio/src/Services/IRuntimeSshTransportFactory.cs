/*
 * Creates one SSH transport for each set of connection settings.
 */
namespace DrareTor.Studio.Services;

public interface IRuntimeSshTransportFactory
{
    IRuntimeSshTransport Create(RuntimeSshConnectionSettings settings);
}
