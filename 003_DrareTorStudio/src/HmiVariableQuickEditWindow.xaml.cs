/*
 * Edits the whole list of HMI variables in a grid and supplies two converters for showing screen
 * names and live values. The constructor clones every definition into Variables, so the grid works
 * on copies, and it sorts the screen choices by display name. A one-second DispatcherTimer,
 * started on Loaded and stopped on Closed, raises PropertyChanged for OnlineStates; each read
 * calls the supplied delegate again, so the bound cells pick up fresh values. Apply commits the
 * row being edited, checks every row and stops at the first error, then builds Result from trimmed
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using DrareTor.ProjectModel;
using DrareTor.Runtime.Core;
using DrareTor.Studio.Services;

namespace DrareTor.Studio;

public sealed record HmiScreenOption(string Id, string DisplayName);

/// <summary>
/// All HMI variables in one grid, with their online value and time while the Studio is online;
/// <see cref="Result"/> holds the edited list after OK (for StudioViewModel.ApplyHmiVariables).
/// </summary>
public partial class HmiVariableQuickEditWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Called on every read of OnlineStates, with nothing cached, so it should return the current
    /// snapshot of runtime values.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, RuntimeHmiVariableValue>> _onlineStates;
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _statusText = string.Empty;

    public HmiVariableQuickEditWindow(
        IEnumerable<HmiVariableDefinition> variables,
        IEnumerable<HmiScreenOption> screens,
        Func<IReadOnlyDictionary<string, RuntimeHmiVariableValue>> onlineStates)
    {
        _onlineStates = onlineStates;
        Variables = new ObservableCollection<HmiVariableDefinition>(variables.Select(HmiVariableEditorWindow.Clone));
        ScreenOptions = screens.OrderBy(screen => screen.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
        InitializeComponent();
        // The columns get their item lists in code, after InitializeComponent has created them.
        ScopeColumn.ItemsSource = Scopes;
        DataTypeColumn.ItemsSource = DataTypes;
        DataContext = this;
        _refresh.Tick += (_, _) => OnPropertyChanged(nameof(OnlineStates));
        Loaded += (_, _) => _refresh.Start();
        Closed += (_, _) => _refresh.Stop();
    }

    public ObservableCollection<HmiVariableDefinition> Variables { get; }
    public IReadOnlyList<HmiScreenOption> ScreenOptions { get; }
    public IReadOnlyList<HmiVariableScope> Scopes { get; } = Enum.GetValues<HmiVariableScope>();
    public IReadOnlyList<HmiVariableType> DataTypes { get; } = Enum.GetValues<HmiVariableType>();
    public IReadOnlyDictionary<string, RuntimeHmiVariableValue> OnlineStates => _onlineStates();
    public IReadOnlyList<HmiVariableDefinition>? Result { get; private set; }

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // New rows are given project scope, so they pass the screen check without a screen being
        // chosen; StableId.New receives the ids already in use.
        var variable = new HmiVariableDefinition
        {
            Id = StableId.New("var", Variables.Select(item => item.Id)),
            Name = LocalizationService.Get("NewVariableName"),
            DataType = HmiVariableType.Double,
            Scope = HmiVariableScope.Project
        };
        Variables.Add(variable);
        VariablesGrid.SelectedItem = variable;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row is selected.
        if (VariablesGrid.SelectedItem is HmiVariableDefinition variable) Variables.Remove(variable);
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Without this commit, a value still being typed into a cell would be missed by the checks
        // and left out of Result.
        VariablesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        foreach (var variable in Variables)
        {
            if (string.IsNullOrWhiteSpace(variable.Name))
            {
                StatusText = LocalizationService.Get("VariableNameRequired");
                return;
            }
            // Also fails when no screens exist at all, because All over an empty list is true.
            if (variable.Scope == HmiVariableScope.Screen && ScreenOptions.All(screen => screen.Id != variable.ScreenId))
            {
                StatusText = LocalizationService.Get("VariableScreenRequired", variable.Name);
                return;
            }
            if (!LocalVariableWorkbookService.TryValidateInitial(variable.DataType, variable.InitialValue, out var error))
            {
                // The variable's name is put first because the error may come from any row in the
                // grid.
                StatusText = variable.Name + ": " + error;
                return;
            }
        }
        Result = Variables.Select(variable =>
        {
            var copy = HmiVariableEditorWindow.Clone(variable);
            copy.Name = copy.Name.Trim();
            // Only screen-scoped variables keep a screen id, so a row switched to project scope
            // drops any id it had before.
            copy.ScreenId = copy.Scope == HmiVariableScope.Screen ? copy.ScreenId : null;
            return copy;
        }).ToArray();
        DialogResult = true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class ScreenNameDisplayConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        // values[0] is expected to be the screen id and values[1] the list of screen options; a
        // missing or blank id shows as an empty cell.
        if (values.Length < 2
            || values[0] is not string id
            || string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        // If the list is missing or holds no matching screen, the raw id is shown.
        if (values[1] is not IEnumerable<HmiScreenOption> screens)
            return id;
        return screens.FirstOrDefault(screen => screen.Id == id)?.DisplayName ?? id;
    }

    /// <summary>
    /// One-way only: every target gets Binding.DoNothing, so editing the shown text never writes
    /// back.
    /// </summary>
    public object[] ConvertBack(
        object? value,
        Type[] targetTypes,
        object? parameter,
        CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
}

public sealed class LocalVariableOnlineStateConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        // The lookup uses the variable's name as the key in the online dictionary, not its Id, so
        // renaming a variable in the grid breaks the match until the runtime reports the new name.
        if (values.Length >= 2
            && values[0] is string name
            && values[1] is IReadOnlyDictionary<string, RuntimeHmiVariableValue> values_
            && values_.TryGetValue(name, out var value))
        {
            // With the parameter "Timestamp" (ordinal match) the cell shows the UTC time converted
            // to local time, for example 14:03:07.250. Any other parameter shows DisplayValue.
            return string.Equals(
                parameter as string,
                "Timestamp",
                StringComparison.Ordinal)
                ? value.TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff")
                : value.DisplayValue;
        }

        // Shown when the Studio is offline or the runtime has no entry for the name.
        return "—";
    }

    public object[] ConvertBack(
        object? value,
        Type[] targetTypes,
        object? parameter,
        CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
}
