namespace DrareTor.Security;

/// <summary>
/// Outcome of a credential check. Deliberately does not distinguish an
/// unknown account from a wrong password.
/// </summary>
public enum AuthenticationOutcome
{
    Succeeded,
    Rejected,
    Locked
}

public sealed record AuthenticationResult(AuthenticationOutcome Outcome, SecurityUser? User, string? Message);
