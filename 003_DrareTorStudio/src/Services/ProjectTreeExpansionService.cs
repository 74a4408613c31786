/*
 * Walks project tree view models: one method opens the shallowest level of expandable nodes that
 * still has collapsed members, the other lists every collapsed expandable node in display order.
 */
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services;

/// <summary>Expands the next hierarchy level without collapsing the work already opened.</summary>
public static class ProjectTreeExpansionService
{
    public static int ExpandNextLevel(IEnumerable<ProjectTreeItemViewModel> roots)
    {
        var level = roots.Where(item => item.Children.Count > 0).ToArray();
        while (level.Length > 0)
        {
            var collapsed = level.Where(item => !item.IsExpanded).ToArray();
            if (collapsed.Length > 0)
            {
                foreach (var item in collapsed)
                    item.IsExpanded = true;
                // Example: root A is expanded and its child B is collapsed with children; level
                // [A] has nothing collapsed, level [B] does, so B opens and 1 is returned.
                return collapsed.Length;
            }
            level = level.SelectMany(item => item.Children).Where(item => item.Children.Count > 0).ToArray();
        }
        return 0;
    }

    public static IReadOnlyList<ProjectTreeItemViewModel> GetCollapsedExpandableNodes(
        IEnumerable<ProjectTreeItemViewModel> roots)
    {
        var result = new List<ProjectTreeItemViewModel>();
        // Reversed pushes make nodes pop in their original order, a depth-first pre-order that
        // also visits children of collapsed nodes.
        var stack = new Stack<ProjectTreeItemViewModel>(roots.Reverse());
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node.Children.Count > 0 && !node.IsExpanded)
                result.Add(node);
            for (var index = node.Children.Count - 1; index >= 0; index--)
                stack.Push(node.Children[index]);
        }
        return result;
    }
}
