/*
 * Holds a snapshot of a running project's identity, process, start time and tag counts by quality
 * and forcing.
 */
namespace DrareTor.Runtime.Core
{
    public sealed record RuntimeOnlineStatus(
        string Status,
        string ProjectId,
        string ProjectName,
        string ConfigurationSha256,
        int ProcessId,
        DateTimeOffset StartedUtc,
        int TagCount,
        int GoodCount,
        int BadCount,
        int ForcedCount);
}
