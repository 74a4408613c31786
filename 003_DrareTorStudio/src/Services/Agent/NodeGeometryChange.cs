namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// One node's final geometry after a tool call: where it is and how big.
/// </summary>
public sealed record NodeGeometryChange(string NodeId, double X, double Y, double Width, double Height);
