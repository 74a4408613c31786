/*
 * Validates each ArrangeNodes operation and runs it on working copies of node rectangles, never on
 * the surface. TryArrange snapshots each node on first use into before and current. Run applies
 * one operation to the current values through Each, Distribute or Sized. The first invalid
 * operation refuses the whole list with a code and message, and the work of earlier operations is
 * dropped. The plan holds a summary per operation, before and after geometry per touched node, the
 * locked nodes skipped, and notes.
 */
using System.Globalization;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Works out the geometry ArrangeNodes asks for on one design surface. Operations run in the
/// order given, each on the geometry the previous ones left, so the same surface and list
/// always give the same coordinates. The surface itself is not changed: the caller records
/// the plan's changed nodes as one change-set operation.
/// </summary>
public static class ScreenLayoutArranger
{
    /// <summary>The operations ArrangeNodes understands.</summary>
    public static IReadOnlyList<string> SupportedOperations { get; } =
    [
        "move", "resize",
        "alignLeft", "alignRight", "alignTop", "alignBottom", "alignCenterX", "alignCenterY",
        "distributeHorizontal", "distributeVertical",
        "equalWidth", "equalHeight",
        "fitInsideScreen"
    ];

    /// <summary>
    /// Returns false on the first bad operation, with refusalCode "invalid_arguments" or
    /// "unknown_node". The plan then stays empty, even if earlier operations were valid.
    /// </summary>
    public static bool TryArrange(
        ScreenDefinition screen,
        IReadOnlyList<ArrangeOperationRequest>? operations,
        out ArrangePlan plan,
        out string refusal,
        out string refusalCode)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Every out parameter gets a value up front, so every return path leaves them defined.
        plan = new ArrangePlan([], [], [], []);
        refusal = string.Empty;
        refusalCode = string.Empty;
        if (operations is not { Count: > 0 })
            return Refuse("invalid_arguments", "Give at least one operation. Supported operations: " + string.Join(", ", SupportedOperations) + ".", out refusal, out refusalCode);

        // Node ids on the surface must be unique: ToDictionary throws on a duplicate key.
        var nodes = screen.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
        // before keeps each node's rectangle as first read, and current its latest one. order
        // lists nodes by first touch, so the plan follows operation order.
        var before = new Dictionary<string, LayoutRect>(StringComparer.Ordinal);
        var current = new Dictionary<string, LayoutRect>(StringComparer.Ordinal);
        var clamped = new HashSet<string>(StringComparer.Ordinal);
        var order = new List<string>();
        var summaries = new List<ArrangedOperation>();
        var skipped = new List<SkippedNode>();
        var notes = new List<string>();

        for (var index = 0; index < operations.Count; index++)
        {
            var request = operations[index];
            // The name is matched case-insensitively after trimming and replaced by its canonical
            // spelling. " AlignLeft " therefore runs as "alignLeft", and the exact comparisons
            // with "move" and the others below still hold.
            var op = SupportedOperations.FirstOrDefault(name => string.Equals(name, request?.Op?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (request is null || op is null)
                return Refuse("invalid_arguments", $"Operation {index + 1}: '{request?.Op}' is not an operation. Supported operations: {string.Join(", ", SupportedOperations)}.", out refusal, out refusalCode);
            // NaN or infinity in any field refuses the list, even in fields the operation ignores.
            if (!AllFinite(request.X, request.Y, request.Dx, request.Dy, request.Width, request.Height))
                return Refuse("invalid_arguments", $"Operation {index + 1} ({op}): every number must be finite.", out refusal, out refusalCode);

            // Repeated ids are dropped, compared ordinally. Only fitInsideScreen falls back to
            // every node on the surface when nodes is missing or empty.
            IReadOnlyList<string> named = request.Nodes is { Count: > 0 }
                ? request.Nodes.Distinct(StringComparer.Ordinal).ToArray()
                : op == "fitInsideScreen" ? screen.Nodes.Select(node => node.Id).ToArray() : [];
            if (named.Count == 0)
                return Refuse("invalid_arguments", $"Operation {index + 1} ({op}) needs 'nodes': the ids of the elements it applies to.", out refusal, out refusalCode);
            var unknown = named.Where(id => !nodes.ContainsKey(id)).ToArray();
            if (unknown.Length > 0)
                return Refuse("unknown_node", $"Operation {index + 1} ({op}): no element '{string.Join("', '", unknown)}' on '{screen.Id}'. Call GetScreen or AnalyzeScreenLayout for the node ids.", out refusal, out refusalCode);
            if (op == "move" && request.X is null && request.Y is null && request.Dx is null && request.Dy is null)
                return Refuse("invalid_arguments", $"Operation {index + 1} (move) needs x, y, dx or dy.", out refusal, out refusalCode);
            if (op == "resize" && request.Width is null && request.Height is null)
                return Refuse("invalid_arguments", $"Operation {index + 1} (resize) needs width, height or both.", out refusal, out refusalCode);

            var members = new List<string>();
            foreach (var id in named)
            {
                // A locked node is listed as skipped once per operation naming it, and never
                // enters current. If every named node is locked, the operation still gets a
                // summary with 0 changed.
                if (nodes[id].Locked)
                {
                    skipped.Add(new SkippedNode(id, op, "locked"));
                    continue;
                }
                // A node is read from the surface only on first use. Later operations see whatever
                // geometry earlier ones left.
                if (!current.ContainsKey(id))
                {
                    var rect = LayoutRect.FromNode(nodes[id]);
                    before[id] = rect;
                    current[id] = rect;
                    order.Add(id);
                }
                members.Add(id);
            }

            // The changed count compares the rectangles before and after this operation by value
            // equality, so members left in place are not counted.
            var previous = members.ToDictionary(id => id, id => current[id], StringComparer.Ordinal);
            if (members.Count > 0)
                Run(op, request, screen, nodes, members, current, clamped, notes);
            summaries.Add(new ArrangedOperation(op, named, members.Count(id => previous[id] != current[id])));
        }

        // Position and size changes are judged from the final against the first-read rectangle. A
        // node moved away and back reports neither.
        var arranged = order.Select(id => new ArrangedNode(
            id,
            before[id],
            current[id],
            before[id].X != current[id].X || before[id].Y != current[id].Y,
            before[id].Width != current[id].Width || before[id].Height != current[id].Height,
            clamped.Contains(id))).ToArray();
        plan = new ArrangePlan(summaries, arranged, skipped, notes);
        return true;
    }

    private static void Run(
        string op,
        ArrangeOperationRequest request,
        ScreenDefinition screen,
        IReadOnlyDictionary<string, SceneNode> nodes,
        IReadOnlyList<string> members,
        Dictionary<string, LayoutRect> current,
        HashSet<string> clamped,
        List<string> notes)
    {
        // The members' bounding box is taken before any of them changes, so every align uses the
        // same box. For X 10 width 20 and X 50 width 30: left is 10 and right 80. alignRight gives
        // X 60 and 50. alignCenterX (center 45) gives X 35 and 30.
        var rects = members.Select(id => current[id]).ToArray();
        var left = rects.Min(rect => rect.X);
        var top = rects.Min(rect => rect.Y);
        var right = rects.Max(rect => rect.Right);
        var bottom = rects.Max(rect => rect.Bottom);

        switch (op)
        {
            case "move":
                foreach (var id in members)
                {
                    var rect = current[id];
                    // X and Y are decided separately, and an absolute value beats a delta. With x
                    // 100 and dx 5, X becomes 100. With only dy 5, X stays and Y grows by 5.
                    current[id] = rect with
                    {
                        X = request.X ?? rect.X + (request.Dx ?? 0),
                        Y = request.Y ?? rect.Y + (request.Dy ?? 0)
                    };
                }
                break;
            case "resize":
                foreach (var id in members)
                    current[id] = Sized(id, nodes[id], current[id], request.Width ?? current[id].Width, request.Height ?? current[id].Height, clamped);
                break;
            case "alignLeft":
                Each(members, current, rect => rect with { X = left });
                break;
            case "alignRight":
                Each(members, current, rect => rect with { X = right - rect.Width });
                break;
            case "alignTop":
                Each(members, current, rect => rect with { Y = top });
                break;
            case "alignBottom":
                Each(members, current, rect => rect with { Y = bottom - rect.Height });
                break;
            case "alignCenterX":
                Each(members, current, rect => rect with { X = (left + right) / 2 - rect.Width / 2 });
                break;
            case "alignCenterY":
                Each(members, current, rect => rect with { Y = (top + bottom) / 2 - rect.Height / 2 });
                break;
            case "distributeHorizontal":
                Distribute(members, current, horizontal: true, notes);
                break;
            case "distributeVertical":
                Distribute(members, current, horizontal: false, notes);
                break;
            case "equalWidth":
                // Every member takes the widest width; Sized then raises any value that falls
                // below a node's minimum.
                var width = rects.Max(rect => rect.Width);
                foreach (var id in members)
                    current[id] = Sized(id, nodes[id], current[id], width, current[id].Height, clamped);
                break;
            case "equalHeight":
                var height = rects.Max(rect => rect.Height);
                foreach (var id in members)
                    current[id] = Sized(id, nodes[id], current[id], current[id].Width, height, clamped);
                break;
            case "fitInsideScreen":
                foreach (var id in members)
                {
                    var rect = current[id];
                    var (minWidth, minHeight) = SceneNodeGeometryConstraints.MinimumSize(nodes[id]);
                    // Size is first capped at the design size, then raised to the node's minimum.
                    // The position is then pulled in so the far edge fits, but never below 0. With
                    // design width 800, X 750 and width 100, the result is X 700. If the minimum
                    // exceeds the design size, X becomes 0 and the node still extends past the
                    // edge.
                    var fitWidth = Math.Max(Math.Min(rect.Width, screen.DesignWidth), minWidth);
                    var fitHeight = Math.Max(Math.Min(rect.Height, screen.DesignHeight), minHeight);
                    var fitted = new LayoutRect(
                        Math.Max(0, Math.Min(rect.X, screen.DesignWidth - fitWidth)),
                        Math.Max(0, Math.Min(rect.Y, screen.DesignHeight - fitHeight)),
                        fitWidth,
                        fitHeight);
                    // Only nodes this operation actually changed are marked clamped.
                    if (fitted != rect)
                        clamped.Add(id);
                    current[id] = fitted;
                }
                break;
        }
    }

    private static void Each(IReadOnlyList<string> members, Dictionary<string, LayoutRect> current, Func<LayoutRect, LayoutRect> move)
    {
        foreach (var id in members)
            current[id] = move(current[id]);
    }

    /// <summary>Keeps the first and last element and spaces the others evenly between them.</summary>
    private static void Distribute(IReadOnlyList<string> members, Dictionary<string, LayoutRect> current, bool horizontal, List<string> notes)
    {
        // With fewer than three members there is no element between first and last to space. A
        // note is added instead of a refusal.
        if (members.Count < 3)
        {
            notes.Add($"{(horizontal ? "distributeHorizontal" : "distributeVertical")} needs at least three unlocked elements; {members.Count} left nothing to space.");
            return;
        }

        // Members are sorted by left or top edge, and ties are broken by ordinal id so the order
        // is deterministic.
        var ordered = members
            .OrderBy(id => horizontal ? current[id].X : current[id].Y)
            .ThenBy(id => id, StringComparer.Ordinal)
            .ToArray();
        var first = current[ordered[0]];
        var last = current[ordered[^1]];
        // Example, horizontal: A at X 0 width 10, B at X 15 width 10, C at X 50 width 20. The span
        // is 70 and the widths total 40, so the gap is 30/2 = 15. B moves to 10 + 15 = 25, and C
        // still starts 15 after B's right edge.
        var span = horizontal ? last.Right - first.X : last.Bottom - first.Y;
        var occupied = ordered.Sum(id => horizontal ? current[id].Width : current[id].Height);
        var gap = (span - occupied) / (ordered.Length - 1);
        // A negative gap is still applied, so the interior elements overlap their neighbours.
        if (gap < 0)
            notes.Add($"The elements are larger than the span between the first and last, so they overlap by {Format(-gap)} each after distributing.");

        var position = horizontal ? first.Right + gap : first.Bottom + gap;
        for (var index = 1; index < ordered.Length - 1; index++)
        {
            var rect = current[ordered[index]];
            current[ordered[index]] = horizontal ? rect with { X = position } : rect with { Y = position };
            // The first and last elements never move. The position advances by each interior
            // element's size plus the gap.
            position += (horizontal ? rect.Width : rect.Height) + gap;
        }
    }

    /// <summary>A new size, raised to the element kind's minimum where it falls below it.</summary>
    private static LayoutRect Sized(string id, SceneNode node, LayoutRect rect, double width, double height, HashSet<string> clamped)
    {
        var (minWidth, minHeight) = SceneNodeGeometryConstraints.MinimumSize(node);
        // A node is marked clamped if either dimension is under its minimum; the other dimension
        // keeps the requested value.
        if (width < minWidth || height < minHeight)
            clamped.Add(id);
        return rect with { Width = Math.Max(width, minWidth), Height = Math.Max(height, minHeight) };
    }

    /// <summary>
    /// A missing value (null) counts as finite, so absent fields pass.
    /// </summary>
    private static bool AllFinite(params double?[] values) => values.All(value => value is null || double.IsFinite(value.Value));

    /// <summary>
    /// Invariant culture and two decimals keep the note text the same whatever the machine's
    /// locale.
    /// </summary>
    private static string Format(double value) => Math.Round(value, 2).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Always returns false, so each refusing branch can return this call directly.
    /// </summary>
    private static bool Refuse(string code, string message, out string refusal, out string refusalCode)
    {
        refusal = message;
        refusalCode = code;
        return false;
    }
}
