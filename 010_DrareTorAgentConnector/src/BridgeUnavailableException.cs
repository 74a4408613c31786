namespace DrareTor.Agent.Connector;

// No Studio bridge could take the request. Refused is set when a bridge was
// reached and turned the session down (another project open, access revoked),
// which a tool call reports as its own failed result.
internal sealed class BridgeUnavailableException(string message, bool refused = false) : Exception(message)
{
    public bool Refused { get; } = refused;
}
