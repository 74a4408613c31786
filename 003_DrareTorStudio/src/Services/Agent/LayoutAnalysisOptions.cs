/*
 * Holds the tuning thresholds for layout analysis as one immutable record, with a fixed default
 * for every property; because all properties are init-only, a variant is made with a `with`
 * expression or an object initializer rather than by changing an existing instance.
 */
namespace DrareTor.Studio.Services.Agent;

public sealed record LayoutAnalysisOptions
{
    /// <summary>
    /// One shared instance built once with every default value; being immutable, it can be handed
    /// to any caller without risk of being altered.
    /// </summary>
    public static LayoutAnalysisOptions Default { get; } = new();

    public double GeometryTolerance { get; init; } = .5;

    public double OffScreenTolerance { get; init; } = 1;

    public double SignificantOverlapRatio { get; init; } = .35;

    public double SignificantOverlapMinimumArea { get; init; } = 400;

    public double DuplicatePositionTolerance { get; init; } = 2;

    public double DuplicateSizeTolerance { get; init; } = 2;

    public double LargeControlSize { get; init; } = 120;

    public double MinimumGapBetweenLargeControls { get; init; } = 8;

    public double RegionSize { get; init; } = 320;

    public int MaxLargeControlsPerRegion { get; init; } = 4;

    public double TextCollisionRatio { get; init; } = .25;

    public double TextCollisionMinimumArea { get; init; } = 120;

    public double LineInsideControlMinimumLength { get; init; } = 60;

    public double HiddenCoverageRatio { get; init; } = .95;

    public double OccluderMinimumOpacity { get; init; } = .95;

    public double MarginImbalanceDifference { get; init; } = 64;

    public double MarginImbalanceMinimum { get; init; } = 16;

    public int MaxPairScanNodes { get; init; } = 500;

    public int MaxIssues { get; init; } = 400;
}
