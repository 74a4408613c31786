/*
 * Holds the editable state of one bit-mask binding rule for the studio UI. The mask, priority and
 * value are kept as raw text and the match mode as an enum, each written through the inherited
 * SetProperty. A fixed list pairs each match mode with a localized label.
 */
using System.Collections.Generic;
using DrareTor.ProjectModel;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// Keeps the document and screen through weak references, so a checkpoint does not by itself keep
/// them alive, alongside a revision number and source and XML strings.
/// </summary>
internal sealed record EngineeringEditCheckpoint(
    System.WeakReference<DocumentViewModel> Document,
    System.WeakReference<ScreenDefinition> Screen,
    long Revision,
    string Source,
    string Xml);

public sealed record DynamicBindingBitMaskMatchOption(
    BitMaskMatchMode Value,
    string DisplayName);

public sealed class DynamicBindingBitMaskRuleViewModel : ObservableObject
{
    /// <summary>
    /// Mask and priority stay as text, so input such as "0x1" is held as typed and nothing here
    /// parses it.
    /// </summary>
    private string _maskText = "0x1";
    private BitMaskMatchMode _matchMode;
    private string _priorityText = "0";
    private string _value = string.Empty;

    public string MaskText
    {
        get => _maskText;
        set => SetProperty(ref _maskText, value);
    }

    public BitMaskMatchMode MatchMode
    {
        get => _matchMode;
        set => SetProperty(ref _matchMode, value);
    }

    /// <summary>
    /// Built once per instance at construction, so the labels reflect the localization in effect at
    /// that moment.
    /// </summary>
    public IReadOnlyList<DynamicBindingBitMaskMatchOption> MatchModes { get; } =
    [
        new DynamicBindingBitMaskMatchOption(
            BitMaskMatchMode.AnySet,
            LocalizationService.Get("DynamicBindingBitMaskAnySet")),
        new DynamicBindingBitMaskMatchOption(
            BitMaskMatchMode.AllSet,
            LocalizationService.Get("DynamicBindingBitMaskAllSet")),
        new DynamicBindingBitMaskMatchOption(
            BitMaskMatchMode.NoneSet,
            LocalizationService.Get("DynamicBindingBitMaskNoneSet")),
        new DynamicBindingBitMaskMatchOption(
            BitMaskMatchMode.Exact,
            LocalizationService.Get("DynamicBindingBitMaskExact"))
    ];

    public string PriorityText
    {
        get => _priorityText;
        set => SetProperty(ref _priorityText, value);
    }

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }
}
