namespace DrareTor.Studio.Services;

/// <summary>The retention the Runtime applies to its storage (the runtime's <c>storagePolicy</c>).</summary>
public sealed record RuntimeStoragePolicy
{
    public bool KeepForever { get; init; }

    public int HistorianDays { get; init; }

    public int AlarmEventDays { get; init; }

    public int CommandAuditDays { get; init; }

    public int SecurityAuditDays { get; init; }

    public int LogRetentionDays { get; init; }

    public long MaxDatabaseBytes { get; init; }

    public string? Summary { get; init; }
}
