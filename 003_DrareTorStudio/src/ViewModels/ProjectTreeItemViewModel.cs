using System.Collections.ObjectModel;
using DrareTor.Studio.Infrastructure;

namespace DrareTor.Studio.ViewModels;

/// <summary>One node of the project tree: a folder, a screen, a tag, a device ...; <see cref="ReferenceId"/> names the model object.</summary>
public sealed class ProjectTreeItemViewModel : ObservableObject
{
    private string _name;
    private bool _isExpanded;
    private bool _isSelected;
    private string _onlineValue = string.Empty;

    public ProjectTreeItemViewModel(string name, ProjectTreeItemKind kind, ProjectTreeItemRole role = ProjectTreeItemRole.None, string? referenceId = null)
    {
        _name = name;
        Kind = kind;
        Role = role;
        ReferenceId = referenceId ?? string.Empty;
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public ProjectTreeItemKind Kind { get; }

    public ProjectTreeItemRole Role { get; }

    public string ReferenceId { get; }

    /// <summary>Stable key of the node for the saved tree state (expanded nodes, selection).</summary>
    public string StateKey => $"{Role}:{ReferenceId}";

    public ObservableCollection<ProjectTreeItemViewModel> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>Live value shown beside a tag or variable while the Studio is online.</summary>
    public string OnlineValue
    {
        get => _onlineValue;
        set => SetProperty(ref _onlineValue, value);
    }

    public override string ToString() => Name;
}
