namespace DrareTor.Studio.Services.Agent;

using System.Globalization;
using DrareTor.ProjectModel;

/// <summary>
/// Layout quality analysis of a designed screen. It measures COMPOSITION: elements that are
/// too small, off-screen, overlapping, hidden, crossed by process lines, crowded into one area,
/// or placed with unbalanced margins.
/// </summary>
public static class ScreenLayoutAnalyzer
{
    public static ScreenLayoutAnalysis Analyze(
        ScreenDefinition screen,
        LayoutAnalysisOptions? options = null,
        Func<string, ComponentDefinition?>? findDefinition = null)
    {
        ArgumentNullException.ThrowIfNull(screen);

        var settings = options ?? LayoutAnalysisOptions.Default;
        var nodes = screen.Nodes.ToArray();
        var find = findDefinition ?? (Func<string, ComponentDefinition?>)(id => IndustrialComponentLibrary.Find(id));
        var issues = new List<LayoutIssue>();

        var bounds = new Dictionary<string, LayoutRect>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            bounds.TryAdd(node.Id, VisualBounds(node));
        }

        var roles = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            roles.TryAdd(node.Id, Role(node, bounds, nodes, settings));
        }

        var nodeInfo = nodes
            .Select(node => new LayoutNodeInfo(
                node.Id, node.Kind, roles[node.Id], bounds[node.Id], node.ZIndex, node.Visible))
            .ToArray();

        var screenRect = new LayoutRect(0, 0, screen.DesignWidth, screen.DesignHeight);
        var screenIsUsable =
            IsFinite(screen.DesignWidth) && IsFinite(screen.DesignHeight) &&
            screen.DesignWidth > 0 && screen.DesignHeight > 0;

        if (!screenIsUsable)
        {
            issues.Add(new LayoutIssue(
                "LAYOUT_SCREEN_SIZE_INVALID",
                "Error",
                $"Screen '{screen.Id}' has design size {screen.DesignWidth}×{screen.DesignHeight}, so nothing can be " +
                "placed on it and bounds cannot be judged.",
                Array.Empty<string>(),
                new LayoutRect(0, 0, screen.DesignWidth, screen.DesignHeight)));
        }

        if (nodes.Length == 0)
        {
            issues.Add(new LayoutIssue(
                "LAYOUT_SCREEN_EMPTY",
                "Info",
                "Screen '" + screen.Id + "' is empty: it has no elements at all."));
        }

        foreach (var node in nodes)
        {
            if (!IsFinite(node.X) || !IsFinite(node.Y) || !IsFinite(node.Width) || !IsFinite(node.Height))
            {
                // The project model rejects this as an error; say what this analyzer could not use.
                issues.Add(new LayoutIssue(
                    "LAYOUT_NODE_INVALID_GEOMETRY",
                    "Error",
                    $"Node '{node.Id}' ({node.Kind}) has non-finite geometry: x={node.X}, y={node.Y}, " +
                    $"width={node.Width}, height={node.Height}.",
                    new[] { node.Id }));
                continue;
            }

            if (node.Width <= 0 || node.Height <= 0)
            {
                // Also a project model error.
                issues.Add(new LayoutIssue(
                    "LAYOUT_NODE_NON_POSITIVE_SIZE",
                    "Error",
                    $"Node '{node.Id}' ({node.Kind}) has a non-positive size {node.Width}×{node.Height}: it cannot be " +
                    "drawn, and the project model rejects it (MODEL006).",
                    new[] { node.Id },
                    LayoutRect.FromNode(node)));
                continue;
            }

            var role = roles[node.Id];
            if (role != "graphic")
            {
                var (minWidth, minHeight) = SceneNodeGeometryConstraints.MinimumSize(node);
                if (node.Width < minWidth - settings.GeometryTolerance ||
                    node.Height < minHeight - settings.GeometryTolerance)
                {
                    issues.Add(new LayoutIssue(
                        "LAYOUT_NODE_TINY",
                        "Warning",
                        $"Node '{node.Id}' ({node.Kind}) is {Round(node.Width)}×{Round(node.Height)}, below the " +
                        $"minimum {Round(minWidth)}×{Round(minHeight)} this element needs to stay readable.",
                        new[] { node.Id },
                        LayoutRect.FromNode(node),
                        Math.Min(node.Width / Math.Max(minWidth, 1), node.Height / Math.Max(minHeight, 1))));
                }
            }

            if (!screenIsUsable || role == "graphic")
            {
                continue;
            }

            var rect = bounds[node.Id];
            if (!rect.Intersects(screenRect, -settings.OffScreenTolerance))
            {
                issues.Add(new LayoutIssue(
                    "LAYOUT_NODE_OFFSCREEN",
                    "Warning",
                    $"Node '{node.Id}' ({node.Kind}) lies entirely outside the screen " +
                    $"({Round(rect.X)},{Round(rect.Y)} {Round(rect.Width)}×{Round(rect.Height)} against a " +
                    $"{Round(screen.DesignWidth)}×{Round(screen.DesignHeight)} design): it is never seen.",
                    new[] { node.Id },
                    rect,
                    1));
                continue;
            }

            if (!screenRect.Contains(rect, settings.OffScreenTolerance))
            {
                var outside = OutsideArea(rect, screenRect);
                issues.Add(new LayoutIssue(
                    "LAYOUT_NODE_PARTIAL_OUT_OF_BOUNDS",
                    "Warning",
                    $"Node '{node.Id}' ({node.Kind}) reaches outside the screen: {Round(outside)} of its {Round(rect.Area)} " +
                    "square units are cut off.",
                    new[] { node.Id },
                    rect,
                    outside / Math.Max(rect.Area, 1)));
            }
        }

        var scanned = nodes.Take(settings.MaxPairScanNodes).ToArray();
        if (scanned.Length < nodes.Length)
        {
            issues.Add(new LayoutIssue(
                "LAYOUT_ANALYSIS_TRUNCATED",
                "Info",
                $"This screen has {nodes.Length} elements; the pairwise scan covers the first {scanned.Length} of them. " +
                "Split the screen or raise LayoutAnalysisOptions.MaxPairScanNodes to see the rest.",
                Array.Empty<string>(),
                null,
                (double)scanned.Length / nodes.Length));
        }

        AddPairIssues(scanned, roles, bounds, settings, issues);
        AddLineIssues(scanned, roles, bounds, settings, issues);
        AddConnectionIssues(screen, scanned, roles, bounds, settings, find, issues);
        AddHiddenIssues(scanned, roles, bounds, settings, issues);
        AddRegionIssues(scanned, roles, bounds, screenRect, screenIsUsable, settings, issues);
        AddMarginIssues(scanned, roles, bounds, screenRect, screenIsUsable, settings, issues);

        var ordered = issues
            .OrderBy(issue => SeverityRank(issue.Severity))
            .ThenBy(issue => issue.Code, StringComparer.Ordinal)
            .ThenBy(issue => string.Join(",", issue.NodeIds), StringComparer.Ordinal)
            .ThenBy(issue => issue.Rect?.X ?? 0d)
            .ThenBy(issue => issue.Rect?.Y ?? 0d)
            .Take(settings.MaxIssues)
            .ToArray();

        var roleCounts = roles.Values.ToArray();
        return new ScreenLayoutAnalysis(
            screen.Id,
            screen.Name,
            screen.DesignWidth,
            screen.DesignHeight,
            nodes.Length,
            roleCounts.Count(role => role == "control"),
            roleCounts.Count(role => role == "text"),
            roleCounts.Count(role => role == "graphic"),
            ordered.Count(issue => issue.Severity == "Error"),
            ordered.Count(issue => issue.Severity == "Warning"),
            ordered.Count(issue => issue.Severity == "Info"),
            Truncated: scanned.Length < nodes.Length || ordered.Length >= settings.MaxIssues,
            ordered,
            nodeInfo);
    }

    private static int SeverityRank(string severity) => severity switch
    {
        "Error" => 0,
        "Warning" => 1,
        _ => 2
    };

    /// <summary>
    /// What an element IS, for layout purposes: vector graphics and text are their own classes; a
    /// rectangle, image or navigation menu is a backdrop when some OTHER non-degenerate element of
    /// the screen sits wholly inside it. Everything else is a control the operator reads and acts on.
    /// </summary>
    private static string Role(
        SceneNode node,
        IReadOnlyDictionary<string, LayoutRect> bounds,
        IReadOnlyList<SceneNode> all,
        LayoutAnalysisOptions settings)
    {
        if (node is VectorGraphicNode)
        {
            return "graphic";
        }

        if (node is TextNode)
        {
            // Not a control either. A label has no interactable surface, so the collision
            // rules that apply to controls (a big tank stacked on a small one) must not apply
            // to it: a caption is expected to sit on whatever it names.
            return "text";
        }

        if (node is not (RectangleNode or ImageNode or NavigationMenuNode))
        {
            return "control";
        }

        var rect = bounds[node.Id];
        foreach (var other in all)
        {
            if (ReferenceEquals(other, node))
            {
                continue;
            }

            var otherRect = bounds[other.Id];
            if (!otherRect.IsDegenerate && rect.Contains(otherRect, settings.GeometryTolerance))
            {
                return "backdrop";
            }
        }

        return "control";
    }

    // ------------------------------------------------------------------ per-pair rules

    private static void AddPairIssues(
        IReadOnlyList<SceneNode> nodes,
        IReadOnlyDictionary<string, string> roles,
        IReadOnlyDictionary<string, LayoutRect> bounds,
        LayoutAnalysisOptions settings,
        List<LayoutIssue> issues)
    {
        for (var i = 0; i < nodes.Count; i++)
        {
            for (var j = i + 1; j < nodes.Count; j++)
            {
                var first = nodes[i];
                var second = nodes[j];
                var a = bounds[first.Id];
                var b = bounds[second.Id];
                if (a.IsDegenerate || b.IsDegenerate)
                {
                    continue;
                }

                if (DeliberateContainment(first, second, a, b, roles, settings))
                {
                    // A backdrop is SUPPOSED to be covered: that was the definition. It is not a
                    // duplicate, not a collision, and not an overlap either.
                    continue;
                }

                AddDuplicateIssue(first, second, a, b, settings, issues);

                var firstIsText = roles[first.Id] == "text";
                var secondIsText = roles[second.Id] == "text";
                var firstIsGraphic = roles[first.Id] == "graphic";
                var secondIsGraphic = roles[second.Id] == "graphic";
                if (firstIsGraphic || secondIsGraphic)
                {
                    // Drawings are judged against their own rules below, on their own GEOMETRY.
                    // Two overlapping graphics are not a collision: a symbol drawn over its own
                    // backing plate is the normal way one is made.
                    continue;
                }

                var overlap = a.Intersection(b);
                var overlapRatio = overlap is { } intersection
                    ? intersection.Area / Math.Max(Math.Min(a.Area, b.Area), 1)
                    : 0d;

                if (firstIsText || secondIsText)
                {
                    // A caption is EXPECTED to be drawn on whatever it names, so the rule that
                    // applies to text is the opposite of the one that applies to controls - flag a
                    // caption that has swallowed its control, and leave an everyday
                    // caption-over-device pair alone.
                    if (overlap is { } shared &&
                        shared.Area >= settings.TextCollisionMinimumArea &&
                        overlapRatio >= settings.TextCollisionRatio)
                    {
                        var text = firstIsText ? first : second;
                        var hiddenBy = firstIsText ? second : first;
                        issues.Add(new LayoutIssue(
                            "LAYOUT_TEXT_CONTROL_COLLISION",
                            "Warning",
                            $"Text '{text.Id}' covers {Round(overlapRatio * 100)}% of {hiddenBy.Kind} '{hiddenBy.Id}': the caption " +
                            "and the element it names are drawn on top of each other.",
                            Ordered(first, second),
                            shared,
                            overlapRatio));
                    }

                    continue;
                }

                if (overlap is { } region &&
                    region.Area >= settings.SignificantOverlapMinimumArea &&
                    overlapRatio >= settings.SignificantOverlapRatio)
                {
                    issues.Add(new LayoutIssue(
                        "LAYOUT_CONTROL_OVERLAP",
                        "Warning",
                        $"{first.Kind} '{first.Id}' and {second.Kind} '{second.Id}' overlap over {Round(region.Width)}×{Round(region.Height)} units " +
                        $"({Round(overlapRatio * 100)}% of the smaller element): neither can be read where they cross.",
                        Ordered(first, second),
                        region,
                        overlapRatio));
                    continue;
                }

                var bothLarge = a.Width >= settings.LargeControlSize &&
                                a.Height >= settings.LargeControlSize &&
                                b.Width >= settings.LargeControlSize &&
                                b.Height >= settings.LargeControlSize;
                var gap = a.GapTo(b);
                if (bothLarge && gap > 0 && gap < settings.MinimumGapBetweenLargeControls)
                {
                    issues.Add(new LayoutIssue(
                        "LAYOUT_CONTROLS_TOO_CLOSE",
                        "Warning",
                        $"{first.Kind} '{first.Id}' and {second.Kind} '{second.Id}' are two large elements only {Round(gap)} units apart: " +
                        "they read as one crowded block.",
                        Ordered(first, second),
                        null,
                        gap));
                }
            }
        }
    }

    private static void AddDuplicateIssue(
        SceneNode first,
        SceneNode second,
        LayoutRect a,
        LayoutRect b,
        LayoutAnalysisOptions settings,
        List<LayoutIssue> issues)
    {
        if (!string.Equals(first.Kind, second.Kind, StringComparison.Ordinal))
        {
            return;
        }

        var samePlace = Math.Abs(a.X - b.X) <= settings.DuplicatePositionTolerance &&
                        Math.Abs(a.Y - b.Y) <= settings.DuplicatePositionTolerance;
        var sameSize = Math.Abs(a.Width - b.Width) <= settings.DuplicateSizeTolerance &&
                       Math.Abs(a.Height - b.Height) <= settings.DuplicateSizeTolerance;
        if (!samePlace || !sameSize)
        {
            return;
        }

        issues.Add(new LayoutIssue(
            "LAYOUT_DUPLICATE_POSITION",
            "Warning",
            $"Two {first.Kind} elements sit in the same place: '{first.Id}' and '{second.Id}' are both at " +
            $"({Round(a.X)},{Round(a.Y)}) with the same size. One of them is a copy that was never moved.",
            Ordered(first, second),
            a));
    }

    /// <summary>
    /// Process lines drawn as vector graphics must not run through a large element the operator
    /// has to read.
    /// </summary>
    private static void AddLineIssues(
        IReadOnlyList<SceneNode> nodes,
        IReadOnlyDictionary<string, string> roles,
        IReadOnlyDictionary<string, LayoutRect> bounds,
        LayoutAnalysisOptions settings,
        List<LayoutIssue> issues)
    {
        var lines = nodes
            .Where(node => roles[node.Id] == "graphic")
            .ToArray();
        if (lines.Length == 0)
        {
            return;
        }

        var controls = nodes
            .Where(node =>
            {
                var role = roles[node.Id];
                return (role == "control" || role == "backdrop") &&
                       bounds[node.Id].Width >= settings.LargeControlSize &&
                       bounds[node.Id].Height >= settings.LargeControlSize;
            })
            .ToArray();
        if (controls.Length == 0)
        {
            return;
        }

        foreach (var line in lines)
        {
            if (line is VectorGraphicNode { GraphicKind: VectorGraphicKind.Polygon or VectorGraphicKind.Triangle })
            {
                // A closed shape draws its own outline at most; judging it the way a pipe is
                // judged would fire on every plate that sits behind a device.
                continue;
            }

            var segments = Segments(line);
            if (segments.Count == 0)
            {
                continue;
            }

            foreach (var control in controls)
            {
                var rect = bounds[control.Id];
                var inside = segments.Sum(segment => segment.LengthInside(rect));
                if (inside < settings.LineInsideControlMinimumLength)
                {
                    continue;
                }

                issues.Add(new LayoutIssue(
                    "LAYOUT_LINE_THROUGH_CONTROL",
                    "Warning",
                    $"{line.Kind} '{line.Id}' runs {Round(inside)} units through {control.Kind} '{control.Id}': the " +
                    "process line is drawn over an element the operator has to read.",
                    Ordered(line, control),
                    rect,
                    inside / Math.Max(rect.Width + rect.Height, 1)));
            }
        }
    }

    /// <summary>
    /// The same "line through a device" hazard for process connections, measured on the segments
    /// the resolver produces from their declared endpoints. A connection is not reported against
    /// the elements it connects.
    /// </summary>
    private static void AddConnectionIssues(
        ScreenDefinition screen,
        IReadOnlyList<SceneNode> nodes,
        IReadOnlyDictionary<string, string> roles,
        IReadOnlyDictionary<string, LayoutRect> bounds,
        LayoutAnalysisOptions settings,
        Func<string, ComponentDefinition?> findDefinition,
        List<LayoutIssue> issues)
    {
        if (screen.Connections.Count == 0)
        {
            return;
        }

        var elements = nodes
            .Where(node =>
            {
                var role = roles[node.Id];
                return (role == "control" || role == "backdrop") &&
                       bounds[node.Id].Width >= settings.LargeControlSize &&
                       bounds[node.Id].Height >= settings.LargeControlSize;
            })
            .ToArray();
        if (elements.Length == 0)
        {
            return;
        }

        var connections = ProcessConnectionResolver.Resolve(screen, findDefinition);

        foreach (var connection in connections)
        {
            var segments = connection.Segments();
            if (segments.Count == 0)
            {
                continue;
            }

            foreach (var element in elements)
            {
                if (string.Equals(element.Id, connection.From.NodeId, StringComparison.Ordinal) ||
                    string.Equals(element.Id, connection.To.NodeId, StringComparison.Ordinal))
                {
                    // Terminating at an element is what a connection does: the layout problem
                    // this rule exists for is a line crossing an element it has no business with.
                    continue;
                }

                var rect = bounds[element.Id];
                var inside = segments.Sum(segment => segment.LengthInside(rect.X, rect.Y, rect.Width, rect.Height));
                if (inside < settings.LineInsideControlMinimumLength)
                {
                    continue;
                }

                issues.Add(new LayoutIssue(
                    "LAYOUT_LINE_THROUGH_CONTROL",
                    "Warning",
                    $"Process connection '{connection.Id}' ({connection.From} → {connection.To}) runs {Round(inside)} units through {element.Kind} " +
                    $"'{element.Id}', which it is not connected to: arrange the screen, or give the connection a manual route around it.",
                    new[] { element.Id },
                    rect,
                    inside / Math.Max(rect.Width + rect.Height, 1),
                    connection.Id));
            }
        }
    }

    /// <summary>
    /// An element covered, at least to HiddenCoverageRatio, by opaque elements painted above it in
    /// z-order. It may still be in the file, loaded by the runtime, bound to a tag - and never seen.
    /// 
    /// Containment is measured against the UNION of every occluder painted above it, not against
    /// each occluder in isolation: two large plates side by side hide a third one underneath just
    /// as completely as one plate does.
    /// </summary>
    private static void AddHiddenIssues(
        IReadOnlyList<SceneNode> nodes,
        IReadOnlyDictionary<string, string> roles,
        IReadOnlyDictionary<string, LayoutRect> bounds,
        LayoutAnalysisOptions settings,
        List<LayoutIssue> issues)
    {
        // Painter order: ZIndex, then Id.
        var ordered = nodes.OrderBy(node => node.ZIndex).ThenBy(node => node.Id, StringComparer.Ordinal).ToArray();
        for (var i = 0; i < ordered.Length; i++)
        {
            var node = ordered[i];
            if (!node.Visible || roles[node.Id] == "graphic")
            {
                continue;
            }

            var rect = bounds[node.Id];
            if (rect.IsDegenerate)
            {
                continue;
            }

            var occluders = ordered
                .Skip(i + 1)
                .Where(other => IsOpaque(other, roles, bounds))
                .Select(other => bounds[other.Id])
                .Where(candidate => !candidate.IsDegenerate && candidate.Intersects(rect))
                .ToArray();
            if (occluders.Length == 0)
            {
                continue;
            }

            var hidden = UncoveredArea(rect, occluders);
            var coverage = 1 - hidden / rect.Area;
            if (coverage < settings.HiddenCoverageRatio)
            {
                continue;
            }

            var otherIds = ordered
                .Skip(i + 1)
                .Where(other => IsOpaque(other, roles, bounds) && bounds[other.Id].Intersects(rect))
                .Select(other => other.Id)
                .Take(4)
                .ToArray();
            issues.Add(new LayoutIssue(
                "LAYOUT_HIDDEN_CONTROL",
                "Warning",
                $"Node '{node.Id}' ({node.Kind}) is {Round(coverage * 100)}% covered by {string.Join(", ", otherIds.Select(id => "'" + id + "'"))} " +
                "painted above it: an operator never sees it.",
                new[] { node.Id }.Concat(otherIds).ToArray(),
                rect,
                coverage));
        }
    }

    private static bool IsOpaque(SceneNode node, IReadOnlyDictionary<string, string> roles, IReadOnlyDictionary<string, LayoutRect> bounds)
    {
        if (!node.Visible || roles[node.Id] == "graphic")
        {
            // Never hides; and never something to judge from either.
            return false;
        }

        if (node.Opacity < 0.95 || !node.FillEnabled || node.FillOpacity < 0.95)
        {
            return false;
        }

        var fill = (node.Fill ?? string.Empty).Trim();
        var painted = fill.Length > 0 &&
                      !fill.Equals("none", StringComparison.OrdinalIgnoreCase) &&
                      !fill.Equals("transparent", StringComparison.OrdinalIgnoreCase);
        return painted && !bounds[node.Id].IsDegenerate;
    }

    /// <summary>The area of <paramref name="target"/> not covered by any rectangle in <paramref name="occluders"/>.</summary>
    private static double UncoveredArea(LayoutRect target, IReadOnlyList<LayoutRect> occluders)
    {
        var pieces = new List<LayoutRect> { target };
        foreach (var occluder in occluders)
        {
            var next = new List<LayoutRect>();
            foreach (var piece in pieces)
            {
                Subtract(piece, occluder, next);
            }

            pieces = next;
            if (pieces.Count == 0)
            {
                return 0; // wholly covered: stop instead of shredding the remainder further
            }

            if (pieces.Count > 64)
            {
                // A pathological screen; count what is still visible as visible. This rule exists
                // to find the common case - one large plate over another - and a coverage figure
                // that under-reports it is the safe direction to be wrong in.
                break;
            }
        }

        return pieces.Sum(piece => piece.Area);
    }

    private static void Subtract(LayoutRect source, LayoutRect cut, List<LayoutRect> result)
    {
        var overlap = source.Intersection(cut);
        if (overlap is not { } hole)
        {
            result.Add(source);
            return;
        }

        if (hole.Y > source.Y)
        {
            result.Add(new LayoutRect(source.X, source.Y, source.Width, hole.Y - source.Y));
        }

        if (hole.Bottom < source.Bottom)
        {
            result.Add(new LayoutRect(source.X, hole.Bottom, source.Width, source.Bottom - hole.Bottom));
        }

        if (hole.X > source.X)
        {
            result.Add(new LayoutRect(source.X, hole.Y, hole.X - source.X, hole.Height));
        }

        if (hole.Right < source.Right)
        {
            result.Add(new LayoutRect(hole.Right, hole.Y, source.Right - hole.Right, hole.Height));
        }
    }

    /// <summary>
    /// Regions: a design area whose large elements add up to far more than one operator can act
    /// on. The grid is coarse on purpose - it is finding CONGESTION, not placing elements.
    /// </summary>
    private static void AddRegionIssues(
        IReadOnlyList<SceneNode> nodes,
        IReadOnlyDictionary<string, string> roles,
        IReadOnlyDictionary<string, LayoutRect> bounds,
        LayoutRect screenRect,
        bool screenIsUsable,
        LayoutAnalysisOptions settings,
        List<LayoutIssue> issues)
    {
        if (!screenIsUsable)
        {
            return;
        }

        var large = nodes
            .Where(node =>
                roles[node.Id] == "control" &&
                bounds[node.Id].Width >= settings.LargeControlSize &&
                bounds[node.Id].Height >= settings.LargeControlSize)
            .ToArray();
        if (large.Length < settings.MaxLargeControlsPerRegion)
        {
            return; // no region can contain more large elements than exist on the screen
        }

        // Large enough that a normal control falls into one region on its own, small enough that
        // a screen with a few hundred design units is split into more than one cell.
        var region = Math.Max(settings.RegionSize, Math.Max(screenRect.Width, screenRect.Height) / 16d);
        var columns = (int)Math.Ceiling(screenRect.Width / region);
        var rows = (int)Math.Ceiling(screenRect.Height / region);
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                var cell = new LayoutRect(
                    column * region,
                    row * region,
                    Math.Min(region, screenRect.Width - column * region),
                    Math.Min(region, screenRect.Height - row * region));
                if (cell.IsDegenerate)
                {
                    continue;
                }

                var inside = large
                    .Where(node =>
                    {
                        var rect = bounds[node.Id];
                        var centreX = rect.X + rect.Width / 2;
                        var centreY = rect.Y + rect.Height / 2;
                        return centreX >= cell.X && centreX < cell.Right && centreY >= cell.Y && centreY < cell.Bottom;
                    })
                    .ToArray();
                if (inside.Length < settings.MaxLargeControlsPerRegion)
                {
                    continue;
                }

                issues.Add(new LayoutIssue(
                    "LAYOUT_CROWDED_REGION",
                    "Warning",
                    $"{inside.Length} large elements share one {Round(cell.Width)}×{Round(cell.Height)} area " +
                    $"({string.Join(", ", inside.Select(node => "'" + node.Id + "'"))}): the region has no visual order.",
                    inside.Select(node => node.Id).ToArray(),
                    cell,
                    inside.Length));
            }
        }
    }

    /// <summary>
    /// Margins: an INFO observation about where the free space is, not a defect. A screen whose
    /// content sits 12 units from one edge and has 600 units of dead blank space on the other
    /// side is harder to scan than one that fills it; nobody files that as a bug.
    /// </summary>
    private static void AddMarginIssues(
        IReadOnlyList<SceneNode> nodes,
        IReadOnlyDictionary<string, string> roles,
        IReadOnlyDictionary<string, LayoutRect> bounds,
        LayoutRect screenRect,
        bool screenIsUsable,
        LayoutAnalysisOptions settings,
        List<LayoutIssue> issues)
    {
        if (!screenIsUsable)
        {
            return;
        }

        var content = nodes.Where(node => !bounds[node.Id].IsDegenerate).ToArray();
        if (content.Length == 0)
        {
            return;
        }

        var minX = content.Min(node => bounds[node.Id].X);
        var maxX = screenRect.Right - content.Max(node => bounds[node.Id].Right);
        var minY = content.Min(node => bounds[node.Id].Y);
        var maxY = screenRect.Bottom - content.Max(node => bounds[node.Id].Bottom);

        CheckAxis("horizontal", minX, maxX, new LayoutRect(0, 0, screenRect.Width, 1));
        CheckAxis("vertical", minY, maxY, new LayoutRect(0, 0, 1, screenRect.Height));

        void CheckAxis(string axis, double first, double second, LayoutRect marker)
        {
            var difference = Math.Abs(first - second);
            var tighter = Math.Min(first, second);
            if (difference < settings.MarginImbalanceDifference || tighter > settings.MarginImbalanceMinimum)
            {
                return;
            }

            var side = first < second ? "left/top" : "right/bottom";
            issues.Add(new LayoutIssue(
                "LAYOUT_UNBALANCED_MARGINS",
                "Info",
                $"Content is {Round(tighter)} units from the {side} edge but leaves {Round(difference + tighter)} units on " +
                $"the opposite side: the {axis} margins differ by {Round(difference)} units.",
                Array.Empty<string>(),
                marker,
                difference));
        }
    }

    // ------------------------------------------------------------------ predicates and geometry

    /// <summary>
    /// True when one element is a backdrop that wholly contains the other, i.e. the thing the
    /// other visibly sits on.
    /// </summary>
    private static bool DeliberateContainment(
        SceneNode first,
        SceneNode second,
        LayoutRect a,
        LayoutRect b,
        IReadOnlyDictionary<string, string> roles,
        LayoutAnalysisOptions settings)
    {
        return (roles[first.Id] == "backdrop" && a.Contains(b, settings.GeometryTolerance)) ||
               (roles[second.Id] == "backdrop" && b.Contains(a, settings.GeometryTolerance));
    }

    private static string[] Ordered(SceneNode first, SceneNode second)
        => string.CompareOrdinal(first.Id, second.Id) <= 0
            ? new[] { first.Id, second.Id }
            : new[] { second.Id, first.Id };

    /// <summary>The part of the node that lies outside the screen, never negative.</summary>
    private static double OutsideArea(LayoutRect node, LayoutRect screen)
    {
        var inside = node.Intersection(screen);
        return node.Area - (inside?.Area ?? 0);
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static double Round(double value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);

    // ------------------------------------------------------------------ true geometry

    /// <summary>
    /// The axis-aligned box that actually bounds what a node DRAWS, not merely what its
    /// X/Y/Width/Height inspector cells say: for a line-like vector graphic, its authored points;
    /// for every other node, its box after scale and rotation about its centre.
    /// </summary>
    public static LayoutRect VisualBounds(SceneNode node)
    {
        var drawn = WorldPoints(node);
        if (drawn.Count > 0)
        {
            var left = drawn.Min(point => point.X);
            var top = drawn.Min(point => point.Y);
            return new LayoutRect(left, top, drawn.Max(point => point.X) - left, drawn.Max(point => point.Y) - top);
        }

        // Not a drawn polyline: the node's box, scaled and rotated.
        var corners = WorldCorners(node);
        if (corners.Count == 0)
        {
            return LayoutRect.FromNode(node);
        }

        var minX = corners.Min(point => point.X);
        var minY = corners.Min(point => point.Y);
        return new LayoutRect(minX, minY, corners.Max(point => point.X) - minX, corners.Max(point => point.Y) - minY);
    }

    /// <summary>
    /// The segments a node actually draws in world coordinates: for a line-like vector graphic,
    /// the authored points mapped through the node's own geometry, scale and rotation; empty for
    /// everything else. A closed graphic returns its closing edge as well.
    /// </summary>
    public static IReadOnlyList<LayoutSegment> Segments(SceneNode node)
    {
        var drawn = WorldPoints(node);
        if (drawn.Count < 2)
        {
            return Array.Empty<LayoutSegment>();
        }

        var result = new List<LayoutSegment>(drawn.Count);
        for (var i = 1; i < drawn.Count; i++)
        {
            result.Add(new LayoutSegment(drawn[i - 1].X, drawn[i - 1].Y, drawn[i].X, drawn[i].Y));
        }

        if (node is VectorGraphicNode { Closed: true } && drawn.Count > 2)
        {
            result.Add(new LayoutSegment(drawn[^1].X, drawn[^1].Y, drawn[0].X, drawn[0].Y));
        }

        return result;
    }

    /// <summary>
    /// The world points a line-like vector graphic draws, in authored order, with the
    /// <see cref="SceneNode.ScaleX"/>/<see cref="SceneNode.ScaleY"/>/<see cref="SceneNode.Rotation"/>
    /// transform applied about the node CENTRE. Empty for every other node.
    /// </summary>
    private static List<(double X, double Y)> WorldPoints(SceneNode node)
    {
        if (node is not VectorGraphicNode vector)
        {
            return new List<(double X, double Y)>();
        }

        if (vector.GraphicKind is not (VectorGraphicKind.Line or VectorGraphicKind.Polyline
            or VectorGraphicKind.Arrow or VectorGraphicKind.Polygon))
        {
            return new List<(double X, double Y)>();
        }

        if (!IsFinite(vector.Width) || !IsFinite(vector.Height) || vector.Width <= 0 || vector.Height <= 0)
        {
            return new List<(double X, double Y)>();
        }

        // Points are authored in percent of the node's own box.
        var points = vector.Points.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(token => token.Split(',', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                                                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            .Select(parts => (
                X: double.Parse(parts[0], CultureInfo.InvariantCulture) * vector.Width / 100d,
                Y: double.Parse(parts[1], CultureInfo.InvariantCulture) * vector.Height / 100d))
            .ToArray();
        if (points.Length < 2)
        {
            return new List<(double X, double Y)>();
        }

        // Scale and rotation both pivot about the node's own centre.
        var centerX = vector.Width / 2d;
        var centerY = vector.Height / 2d;
        var radians = vector.Rotation * Math.PI / 180d;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);

        var world = points
            .Select(point =>
            {
                var dx = (point.X - centerX) * vector.ScaleX;
                var dy = (point.Y - centerY) * vector.ScaleY;
                return (X: vector.X + centerX + dx * cos - dy * sin, Y: vector.Y + centerY + dx * sin + dy * cos);
            })
            .ToList();
        return world;
    }

    /// <summary>The world-space positions of a node's four corners, after its scale and rotation.</summary>
    private static List<(double X, double Y)> WorldCorners(SceneNode node)
    {
        if (!IsFinite(node.X) || !IsFinite(node.Y) || !IsFinite(node.Width) || !IsFinite(node.Height))
        {
            return new List<(double X, double Y)>();
        }

        var centerX = node.Width / 2d;
        var centerY = node.Height / 2d;
        var radians = (IsFinite(node.Rotation) ? node.Rotation : 0d) * Math.PI / 180d;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var scaleX = IsFinite(node.ScaleX) ? node.ScaleX : 1d;
        var scaleY = IsFinite(node.ScaleY) ? node.ScaleY : 1d;

        // (0,0) (Width,0) (Width,Height) (0,Height), scaled and rotated about the centre, the same
        // way WorldPoints above maps a drawn point.
        return new[] { (0d, 0d), (node.Width, 0d), (node.Width, node.Height), (0d, node.Height) }
            .Select(corner =>
            {
                var dx = (corner.Item1 - centerX) * scaleX;
                var dy = (corner.Item2 - centerY) * scaleY;
                return (X: node.X + centerX + dx * cos - dy * sin, Y: node.Y + centerY + dx * sin + dy * cos);
            })
            .ToList();
    }
}
