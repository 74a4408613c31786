/*
 * Declares an immutable reference value made of three strings.
 */
namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Equality compares all three strings ordinally, so case differences matter.
/// </summary>
public sealed record ProjectReference(string ReferenceType, string Owner, string Detail);
