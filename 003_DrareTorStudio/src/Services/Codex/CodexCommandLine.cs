namespace DrareTor.Studio.Services.Codex;

/// <summary>
/// What may be handed to a Codex process on its command line or in its environment.
/// </summary>
public static class CodexCommandLine
{
    private const int MaximumTokenLength = 128;

    /// <summary>
    /// True for a short identifier made of letters, digits, '-', '_' and '.', which no
    /// shell or argument parser reads as anything but itself.
    /// </summary>
    public static bool IsSafeToken(string? value) =>
        !string.IsNullOrEmpty(value)
        && value.Length <= MaximumTokenLength
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.');
}
