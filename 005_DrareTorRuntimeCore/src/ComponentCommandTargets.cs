using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.Rendering.Core;

namespace DrareTor.Runtime.Core;

/// <summary>
/// Resolves the two component-command target forms against the package being served:
/// <c>forward:&lt;instanceId&gt;.&lt;commandName&gt;</c> addresses a named instance directly; a bare command name
/// raised by a component's own action node is qualified by that node's <c>OwnerId</c>.
/// </summary>
internal static class ComponentCommandTargets
{
    /// <returns>The resolved command, or <c>null</c> when <paramref name="target"/> names none; plus the failure
    /// when the screen is unknown, a bare command's node belongs to no instance, or forwarding loops.</returns>
    public static (ResolvedCommand? Command, string? Failure) Resolve(RuntimePackage package, string screenId, string nodeId, string target,
        IReadOnlyList<string>? visited)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (string.IsNullOrWhiteSpace(target))
            return (null, null);

        // A scene reached through an instance forward lives in `Faceplates`, not `Screens`.
        if (!TryScene(package, screenId, out RenderScene scene))
            return (null, $"Screen '{screenId}' is not part of this package.");

        string instanceId;
        string commandName;
        string? ownerId = scene.Nodes.FirstOrDefault(node => string.Equals(node.Id, nodeId, StringComparison.Ordinal))?.OwnerId;
        if (ComponentCommandSemantics.ParseForwardTarget(target) is var (parsedInstanceId, parsedCommandName))
        {
            // Inside a component the instance id is relative to it; at screen level it is the full path.
            string nested = $"{ownerId}.{parsedInstanceId}";
            instanceId = ownerId is { Length: > 0 } && scene.Nodes.Any(node => string.Equals(node.Id, nested, StringComparison.Ordinal)) ? nested : parsedInstanceId;
            commandName = parsedCommandName;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(ownerId))
                return (null, $"Component command '{target}' was raised by '{nodeId}', which belongs to no component instance.");
            instanceId = ownerId;
            commandName = target;
        }

        // When this scene is a faceplate rendered for a component instance and the resolved instance has no commands of
        // its own here, resolve against the faceplate context's screen and instance instead.
        if (scene.FaceplateContext is { ComponentInstanceId: { Length: > 0 } forwardedInstanceId }
            && !HasOwnCommands(scene, instanceId)
            && TryScene(package, scene.FaceplateContext.ScreenId, out RenderScene forwardedScene))
        {
            scene = forwardedScene;
            instanceId = forwardedInstanceId;
        }

        string visitedKey = $"{instanceId}.{commandName}";
        if (visited != null && visited.Contains(visitedKey, StringComparer.Ordinal))
            return (null, $"Component command forwarding loops: {string.Join(" → ", visited.Append(visitedKey))}.");

        RenderNode? owner = scene.Nodes.FirstOrDefault(node => string.Equals(node.Id, instanceId, StringComparison.Ordinal));
        RenderComponentCommand? command = owner?.ComponentCommands?.FirstOrDefault(candidate => string.Equals(candidate.Name, commandName, StringComparison.OrdinalIgnoreCase));
        if (command == null)
            return (null, null);
        return (new ResolvedCommand(instanceId, command), null);
    }

    private static bool HasOwnCommands(RenderScene scene, string instanceId)
    {
        IReadOnlyList<RenderComponentCommand>? commands = scene.Nodes
            .FirstOrDefault(node => string.Equals(node.Id, instanceId, StringComparison.Ordinal))
            ?.ComponentCommands;
        return commands is { Count: > 0 };
    }

    private static bool TryScene(RuntimePackage package, string screenId, out RenderScene scene)
    {
        if (package.Screens.TryGetValue(screenId, out RenderScene? screenScene))
        {
            scene = screenScene;
            return true;
        }
        if (package.Faceplates.TryGetValue(screenId, out RenderScene? faceplateScene))
        {
            scene = faceplateScene;
            return true;
        }
        scene = default!;
        return false;
    }

    /// <summary>A command paired with the component instance that owns it, and whether that instance actually maps it.</summary>
    internal sealed record ResolvedCommand(string InstanceId, RenderComponentCommand Command)
    {
        public bool Mapped => Command.Mapped && Command.Actions.Count > 0;
    }
}
