namespace DrareTor.Runtime.Core;

/// <summary>The live value a property binding reads, with its quality name (Good, Uncertain, Bad, Unknown).</summary>
public sealed record BindingValue(object? Value, string Quality);
