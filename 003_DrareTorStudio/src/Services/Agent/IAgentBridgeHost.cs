namespace DrareTor.Studio.Services.Agent;

/// <summary>Starts and stops the Studio's local agent bridge.</summary>
public interface IAgentBridgeHost
{
    bool IsRunning { get; }
    string? InstanceId { get; }
    string? LastError { get; }
    bool Start(out string error);
    void Stop();
    int EndAllSessions();
}
