using DrareTor.ProjectModel;

namespace DrareTor.ProjectPackaging;

/// <summary>One entry of a navigation menu as the packaged runtime presents it.</summary>
public sealed record RuntimeNavigationItemDescriptor(
    string Id,
    string Name,
    NavigationItemKind Kind,
    string Target,
    string? ParentId,
    string Description,
    string? IconAssetId,
    string? BadgeSource,
    string? VisibleExpression,
    string? EnabledExpression,
    int Order);
