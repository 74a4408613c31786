/*
 * Carries three byte counts: data size, free space required and free space available.
 */
namespace DrareTor.Runtime.Agent;

internal sealed record RuntimeOperationalSnapshotPlan(
    long DataSizeBytes,
    long RequiredFreeSpaceBytes,
    long AvailableFreeSpaceBytes);
