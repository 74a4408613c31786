namespace DrareTor.Studio.Services.Agent;

/// <summary>One ArrangeNodes operation as the agent sends it (see the tool's schema).</summary>
public sealed class ArrangeOperationRequest
{
    public string? Op { get; set; }
    public List<string>? Nodes { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Dx { get; set; }
    public double? Dy { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
}
