namespace DrareTor.Security;

/// <summary>
/// The outcome of an authorization check, carrying the reason it was decided.
/// </summary>
/// <remarks>
/// Surfacing the reason lets the console tell "operate not granted" apart from
/// "working-copy isolation" apart from "workstation forbids it" — three messages an
/// operator needs to act on — instead of one blanket refusal.
/// </remarks>
public sealed record SecurityDecision(bool IsAllowed, string Reason)
{
    /// <summary>
    /// The shared allowed result.
    /// </summary>
    public static SecurityDecision Allowed { get; } = new(true, "allowed");

    /// <summary>
    /// Builds a refused decision carrying the given reason.
    /// </summary>
    public static SecurityDecision Denied(string reason) => new(false, reason);
}
