/*
 * Edits one condition string, either a bare source id or "source operator value", in a modal
 * dialog. The constructor sorts the offered sources by display name, builds the operator choices
 * and parses the incoming condition into the three editable fields before binding. Each field
 * setter also signals Preview, so the summary follows the edits. Apply checks the fields and
 * composes Result, while Clear sets Result empty, and both close the dialog with DialogResult
 * true.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using DrareTor.Studio.Services;

namespace DrareTor.Studio;

public partial class HmiConditionEditorWindow : Window, INotifyPropertyChanged
{
    private string _selectedSourceId = string.Empty, _selectedOperator = string.Empty, _comparisonValue = string.Empty, _statusText = string.Empty;
    public string Result { get; private set; } = string.Empty;

    public HmiConditionEditorWindow(string condition, IEnumerable<HmiActionTargetOption> sources)
    {
        InitializeComponent();
        Sources = sources.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
        Operators =
        [
            new(string.Empty, LocalizationService.Get("ConditionTruthy"), string.Empty), new("==", "=", string.Empty), new("!=", "≠", string.Empty),
            new(">", ">", string.Empty), new("<", "<", string.Empty), new(">=", "≥", string.Empty), new("<=", "≤", string.Empty)
        ];
        // Parse fills the backing fields without raising events, so it must run before DataContext
        // is set for the bindings to read the parsed values.
        Parse(condition);
        DataContext = this;
    }

    public IReadOnlyList<HmiActionTargetOption> Sources { get; }
    public IReadOnlyList<HmiEditorOption<string>> Operators { get; }
    public string SelectedSourceId
    {
        get => _selectedSourceId;
        set { _selectedSourceId = value ?? string.Empty; Raise(); Raise(nameof(Preview)); }
    }
    public string SelectedOperator
    {
        get => _selectedOperator;
        set { _selectedOperator = value ?? string.Empty; Raise(); Raise(nameof(Preview)); }
    }
    public string ComparisonValue
    {
        get => _comparisonValue;
        set { _comparisonValue = value ?? string.Empty; Raise(); Raise(nameof(Preview)); }
    }
    public string StatusText { get => _statusText; private set { _statusText = value; Raise(); } }
    public string Preview => string.IsNullOrWhiteSpace(SelectedSourceId)
        ? LocalizationService.Get("ConditionNotConfigured")
        : string.IsNullOrWhiteSpace(SelectedOperator) ? SelectedSourceId : $"{SelectedSourceId} {SelectedOperator} {ComparisonValue}";
    public event PropertyChangedEventHandler? PropertyChanged;

    private void Parse(string condition)
    {
        // The two-character operators come before ">" and "<", so "Temp >= 20" splits into "Temp",
        // ">=" and "20" instead of matching ">" first.
        foreach (var operation in new[] { "!=", ">=", "<=", "==", ">", "<" })
        {
            var index = condition.IndexOf(operation, StringComparison.Ordinal);
            // Skips operators that are absent (-1) or at position 0, since those would leave no
            // source.
            if (index <= 0) continue;
            _selectedSourceId = condition[..index].Trim();
            _selectedOperator = operation;
            _comparisonValue = condition[(index + operation.Length)..].Trim();
            return;
        }
        // With no operator found, the whole trimmed text becomes the source and the operator stays
        // empty.
        _selectedSourceId = condition.Trim();
    }
    private void Clear_Click(object sender, RoutedEventArgs e) { Result = string.Empty; DialogResult = true; }
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SelectedSourceId)) { StatusText = LocalizationService.Get("ConditionSourceRequired"); return; }
        // An operator needs a value, and an empty operator ignores ComparisonValue entirely.
        if (!string.IsNullOrWhiteSpace(SelectedOperator) && string.IsNullOrWhiteSpace(ComparisonValue)) { StatusText = LocalizationService.Get("ConditionValueRequired"); return; }
        // For example, "Temp", ">" and " 5 " give "Temp > 5".
        Result = string.IsNullOrWhiteSpace(SelectedOperator) ? SelectedSourceId : $"{SelectedSourceId} {SelectedOperator} {ComparisonValue.Trim()}";
        DialogResult = true;
    }
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
