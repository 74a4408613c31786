/*
 * Holds data for a bulk tag-binding dialog: a keyed, labelled set of tag ids and a row type. Each
 * row pairs fixed facts about one parameter (name, key, current value, support and foreign flags,
 * contract) with the user's editable decision, tag id and foreign confirmation.
 */
using DrareTor.Studio.Infrastructure;

namespace DrareTor.Studio.ViewModels;

internal sealed record BindingTagSet(string Key, string Label, IReadOnlyList<string> TagIds);

internal sealed class BulkBindingRow : ObservableObject
{
    private BindingDecision _decision;
    private string _tagId;
    private bool _confirmForeign;
    private string _status;

    /// <summary>
    /// The editable tag id, suggestion and status start as empty strings, and Decision keeps its
    /// default enum value.
    /// </summary>
    public BulkBindingRow(string name, string key, string current, bool supported, bool foreign, LibraryParameterContract? contract)
    {
        Name = name;
        Key = key;
        Current = current;
        Supported = supported;
        Foreign = foreign;
        Contract = contract;
        _tagId = "";
        Suggestion = "";
        _status = "";
    }

    public string Name { get; }
    public string Key { get; }
    public string Current { get; }
    public bool Supported { get; }
    public bool Foreign { get; }
    public LibraryParameterContract? Contract { get; }
    public BindingDecision Decision { get => _decision; set => SetProperty(ref _decision, value); }
    public string TagId { get => _tagId; set => SetProperty(ref _tagId, value); }
    public bool ConfirmForeign { get => _confirmForeign; set => SetProperty(ref _confirmForeign, value); }
    /// <summary>
    /// Unlike Status, Suggestion and BlocksApply raise no change notification when they are set.
    /// </summary>
    public string Suggestion { get; internal set; }
    public string Status { get => _status; internal set => SetProperty(ref _status, value); }
    public bool BlocksApply { get; internal set; }
}
