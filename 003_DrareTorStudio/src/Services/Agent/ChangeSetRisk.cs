namespace DrareTor.Studio.Services.Agent;

/// <summary>The kinds of risk a change set carries, for the reviewer.</summary>
[Flags]
public enum ChangeSetRisk
{
    None = 0,
    Layout = 1,
    Communication = 2,
    Control = 4,
    Security = 8
}
