namespace DrareTor.Studio.Services.Agent;

/// <summary>One component instance to place: where, how big, and its parameters and bindings.</summary>
public sealed record ComponentPlacement(
    string? InstanceId,
    double X,
    double Y,
    double Width,
    double Height,
    IReadOnlyDictionary<string, string> Parameters,
    IReadOnlyDictionary<string, string> Bindings);
