/*
 * Describes how a property of a visual element takes its value from a tag: the binding mode, a
 * fallback value and bad-quality policy, true and false values, a gradient range, and lists of
 * range, exact-value and bit-mask rules that each carry a Value string.
 */
namespace DrareTor.ProjectModel;

public sealed class PropertyBindingDefinition
{
    public string TargetProperty { get; set; } = string.Empty;
    public string SourceTagId { get; set; } = string.Empty;
    public PropertyBindingMode Mode { get; set; }
    public string? FallbackValue { get; set; }
    public BadQualityPolicy BadQualityPolicy { get; set; }
    public string? TrueValue { get; set; }
    public string? FalseValue { get; set; }
    public double GradientMinimum { get; set; }
    /// <summary>
    /// The gradient range defaults to 0 through 100.
    /// </summary>
    public double GradientMaximum { get; set; } = 100;
    public string? GradientStart { get; set; }
    public string? GradientEnd { get; set; }
    /// <summary>
    /// Unlike the lists on ComponentDefinition, these rule lists have setters, so a whole list can
    /// be replaced as well as edited in place.
    /// </summary>
    public IList<PropertyBindingRangeRule> RangeRules { get; set; } = new List<PropertyBindingRangeRule>();
    public IList<PropertyBindingValueRule> ValueRules { get; set; } = new List<PropertyBindingValueRule>();
    public IList<PropertyBindingBitMaskRule> BitMaskRules { get; set; } = new List<PropertyBindingBitMaskRule>();
}

public sealed class PropertyBindingRangeRule
{
    /// <summary>
    /// Both bounds are nullable, so a rule can carry one bound, both, or neither.
    /// </summary>
    public double? Minimum { get; set; }
    public double? Maximum { get; set; }
    public string Value { get; set; } = string.Empty;
}

public sealed class PropertyBindingValueRule
{
    public string SourceValue { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public sealed class PropertyBindingBitMaskRule
{
    public ulong Mask { get; set; }
    public string Value { get; set; } = string.Empty;
    public BitMaskMatchMode MatchMode { get; set; }
    public int Priority { get; set; }
}
