namespace DrareTor.Studio.Services.Agent;

/// <summary>One process port of a component interface, as the agent asks for it.</summary>
public sealed record ComponentPortRequest
{
    public string? Id { get; init; }
    public string? DisplayName { get; init; }
    public string? Description { get; init; }
    public string? Kind { get; init; }
    public string? Direction { get; init; }
    public string? Anchor { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
    public double? Angle { get; init; }
    public int? MaxConnections { get; init; }
    public bool? Remove { get; init; }
}
