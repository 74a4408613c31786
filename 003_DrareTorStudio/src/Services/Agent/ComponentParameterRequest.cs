namespace DrareTor.Studio.Services.Agent;

/// <summary>One parameter or binding slot of a component interface, as the agent asks for it.</summary>
public sealed record ComponentParameterRequest
{
    public string? Name { get; init; }
    public string? DisplayName { get; init; }
    public string? Description { get; init; }
    public string? Type { get; init; }
    public string? Direction { get; init; }
    public string? DefaultValue { get; init; }
    public bool? Required { get; init; }
    public IReadOnlyList<string>? Targets { get; init; }
    public bool? Remove { get; init; }
}
