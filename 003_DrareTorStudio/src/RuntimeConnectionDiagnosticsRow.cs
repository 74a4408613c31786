/*
 * Immutable record holding one connection's diagnostics: identity, status, tag counts and
 * last-update text.
 */
namespace DrareTor.Studio;

public sealed record RuntimeConnectionDiagnosticsRow(string Name, string Protocol, string Endpoint, string Status, int TagCount, int GoodCount, int BadCount, string LastUpdate, string Details);
