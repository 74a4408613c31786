using DrareTor.Studio.Infrastructure;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// One row of the designer's inspector for the selected node. Setting <see cref="Value"/> applies it to the
/// screen as one undo step; a value the node cannot carry is refused and the row keeps the node's value.
/// </summary>
public sealed class InspectorPropertyViewModel : ObservableObject
{
    private readonly Func<string, string, (bool Applied, string Error)> _apply;
    private string _value;
    private string _error = string.Empty;

    internal InspectorPropertyViewModel(string key, string displayName, string category, string value,
        IReadOnlyList<string> options, Func<string, string, (bool Applied, string Error)> apply)
    {
        Key = key;
        DisplayName = displayName;
        Category = category;
        Options = options;
        _value = value;
        _apply = apply;
    }

    public string Key { get; }
    public string DisplayName { get; }
    public string Category { get; }
    public IReadOnlyList<string> Options { get; }

    public string Value
    {
        get => _value;
        set
        {
            value ??= string.Empty;
            if (value == _value) return;
            var (applied, error) = _apply(Key, value);
            Error = error;
            if (!applied) return;
            _value = value;
            OnPropertyChanged();
        }
    }

    public string Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }
}
