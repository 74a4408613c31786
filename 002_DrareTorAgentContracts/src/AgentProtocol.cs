/*
 * Exposes one fixed protocol version string as a compile-time constant.
 */
namespace DrareTor.Agent.Contracts;

public static class AgentProtocol
{
    public const string Version = "2024-11-05";
}
