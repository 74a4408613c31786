/*
 * Places a component definition's ports onto a placed instance and describes routed connections
 * between ports. Anchors combines three results: a rotation summed from every orientation rule
 * whose parameter value matches, a rotation center taken from the first matching rule, and a scale
 * and offset that fit the view box into the instance size. Each port is rotated about that center
 * in view-box units, then scaled and shifted from the instance origin, and its anchor side is
 * turned by whole quarter turns. ResolvedProcessConnection keeps a route as points, from which it
 * derives a bounding box and straight segments, and each segment can measure how much of its
 * length lies inside a rectangle.
 */
namespace DrareTor.ProjectModel;

public static class ProcessPortResolver
{
    public static IReadOnlyList<ProcessPortAnchor> Anchors(ComponentInstanceNode instance, ComponentDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(definition);

        var rotation = PortRotation(instance, definition);
        var rotationCenter = PortRotationCenter(instance, definition);
        var transform = ContentTransform(instance, definition);
        var anchors = new List<ProcessPortAnchor>(definition.Ports.Count);
        foreach (var port in definition.Ports)
        {
            // Rotation happens in view-box units before scaling, so with Uniform mode the
            // centering offset is added after the port has been turned.
            var rotated = RotateInViewBox(port.X, port.Y, definition, rotation, rotationCenter);
            var x = instance.X + transform.OffsetX + rotated.X * transform.ScaleX;
            var y = instance.Y + transform.OffsetY + rotated.Y * transform.ScaleY;
            var anchor = Rotate(port.Anchor, rotation);
            anchors.Add(new ProcessPortAnchor(instance.Id, port.Id, x, y, anchor));
        }
        return anchors;
    }

    public static ProcessPortAnchor? Anchor(ComponentInstanceNode instance, ComponentDefinition definition, string? portId)
    {
        if (string.IsNullOrWhiteSpace(portId))
            return null;
        // Builds every anchor and then picks the first one whose id matches exactly, using an
        // ordinal comparison; a blank id or no match gives null.
        return Anchors(instance, definition).FirstOrDefault(anchor => string.Equals(anchor.PortId, portId, StringComparison.Ordinal));
    }

    public static ComponentPortDefinition? Port(ComponentDefinition definition, string? portId)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (string.IsNullOrWhiteSpace(portId))
            return null;
        return definition.Ports.FirstOrDefault(port => string.Equals(port.Id, portId, StringComparison.Ordinal));
    }

    public static (double ScaleX, double ScaleY, double OffsetX, double OffsetY) ContentTransform(ComponentInstanceNode instance, ComponentDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(definition);

        // A view-box side of zero or less counts as 1, so the scale division never divides by
        // zero.
        var viewWidth = Math.Max(1d, definition.ViewBoxWidth);
        var viewHeight = Math.Max(1d, definition.ViewBoxHeight);
        var scaleX = instance.Width / viewWidth;
        var scaleY = instance.Height / viewHeight;
        double offsetX = 0;
        double offsetY = 0;
        // Uniform mode uses the smaller scale and centers the leftover space; for a 100x50 view
        // box in a 200x200 instance, scaleX=2 and scaleY=4 become 2, giving offsetX=0 and
        // offsetY=(200-100)/2=50.
        if (definition.ResizeMode == ComponentResizeMode.Uniform)
        {
            var uniformScale = Math.Min(scaleX, scaleY);
            scaleX = uniformScale;
            scaleY = uniformScale;
            offsetX = (instance.Width - viewWidth * uniformScale) / 2d;
            offsetY = (instance.Height - viewHeight * uniformScale) / 2d;
        }
        return (scaleX, scaleY, offsetX, offsetY);
    }

    public static double PortRotation(ComponentInstanceNode instance, ComponentDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(definition);

        double rotation = 0;
        foreach (var rule in definition.PortOrientationRules)
        {
            if (string.IsNullOrWhiteSpace(rule.Parameter))
                continue;
            // An instance override wins over the definition's default, and the default is found by
            // a case-insensitive parameter name.
            var parameter = instance.Overrides.TryGetValue(rule.Parameter, out var overrideValue)
                ? overrideValue
                : definition.Parameters.FirstOrDefault(parameter => string.Equals(parameter.Name, rule.Parameter, StringComparison.OrdinalIgnoreCase))?.DefaultValue;
            // Every matching rule adds its angle, so matching rules of 90 and 180 give 270.
            if (parameter is not null && string.Equals(parameter, rule.Value, StringComparison.OrdinalIgnoreCase))
                rotation += rule.Rotation;
        }
        return rotation;
    }

    public static (double X, double Y) PortRotationCenter(ComponentInstanceNode instance, ComponentDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(definition);

        foreach (var rule in definition.PortOrientationRules)
        {
            if (string.IsNullOrWhiteSpace(rule.Parameter))
                continue;
            var parameter = instance.Overrides.TryGetValue(rule.Parameter, out var overrideValue)
                ? overrideValue
                : definition.Parameters.FirstOrDefault(parameter => string.Equals(parameter.Name, rule.Parameter, StringComparison.OrdinalIgnoreCase))?.DefaultValue;
            // Unlike PortRotation, only the first matching rule sets the center; with no match the
            // center is the middle of the unclamped view box.
            if (parameter is not null && string.Equals(parameter, rule.Value, StringComparison.OrdinalIgnoreCase))
                return (rule.CenterX, rule.CenterY);
        }
        return (definition.ViewBoxWidth / 2d, definition.ViewBoxHeight / 2d);
    }

    private static (double X, double Y) RotateInViewBox(double x, double y, ComponentDefinition definition, double degrees, (double X, double Y) center)
    {
        // Multiples of 360, such as 720 or -360, return the input unchanged instead of passing it
        // through the trigonometry.
        if (Math.Abs(degrees % 360) < 0.0001)
            return (x, y);
        var radians = degrees * Math.PI / 180.0;
        var dx = x - center.X;
        var dy = y - center.Y;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        // Turns the offset from the center by the angle; at 90 degrees about (50,50), the point
        // (100,50) has dx=50 and dy=0 and lands at (50,100).
        return (center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
    }

    public static ComponentPortAnchor Rotate(ComponentPortAnchor anchor, double degrees)
    {
        if (anchor == ComponentPortAnchor.Bidirectional)
            return anchor;
        // Rounds to the nearest quarter turn and wraps into 0..3; -90 gives -1, which becomes 3,
        // so Right maps to Top. Math.Round rounds halves to even, so 45 degrees gives 0 steps.
        var steps = (int)Math.Round(degrees / 90.0) % 4;
        if (steps < 0)
            steps += 4;
        ComponentPortAnchor[] order = [ComponentPortAnchor.Right, ComponentPortAnchor.Bottom, ComponentPortAnchor.Left, ComponentPortAnchor.Top];
        var index = Array.IndexOf(order, anchor);
        // Any anchor outside the four-side cycle is returned unchanged.
        return index < 0 ? anchor : order[(index + steps) % 4];
    }
}

public readonly record struct ProcessRoutePoint(double X, double Y);

public sealed record ResolvedProcessConnection(
    string Id,
    ProcessPortAnchor From,
    ProcessPortAnchor To,
    ProcessRouteMode RouteMode,
    IReadOnlyList<ProcessRoutePoint> Route,
    double Thickness,
    string State,
    string Medium,
    bool ShowFlow,
    string FlowDirection)
{
    public (double X, double Y, double W, double H)? Bounds()
    {
        // An empty route has no bounds, and a single point gives zero width and height.
        if (Route.Count == 0)
            return null;
        var minX = Route.Min(point => point.X);
        var minY = Route.Min(point => point.Y);
        return (minX, minY, Route.Max(point => point.X) - minX, Route.Max(point => point.Y) - minY);
    }

    public IReadOnlyList<LayoutSegmentLike> Segments()
    {
        // Max keeps the capacity from going negative for an empty route; n points give n-1
        // segments, and zero or one point gives none.
        var segments = new List<LayoutSegmentLike>(Math.Max(0, Route.Count - 1));
        for (var i = 1; i < Route.Count; i++)
            segments.Add(new LayoutSegmentLike(Route[i - 1].X, Route[i - 1].Y, Route[i].X, Route[i].Y));
        return segments;
    }
}

public readonly record struct LayoutSegmentLike(double X1, double Y1, double X2, double Y2)
{
    public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));

    /// <summary>
    /// Returns the length of the portion of this segment that lies inside
    /// the axis-aligned rectangle [x, x+width] x [y, y+height] using
    /// Liang-Barsky line clipping. Returns 0 when the segment does not
    /// intersect the rectangle.
    /// </summary>
    public double LengthInside(double x, double y, double width, double height)
    {
        var right = x + width;
        var bottom = y + height;
        var dx = X2 - X1;
        var dy = Y2 - Y1;
        double tEnter = 0.0;
        double tExit = 1.0;
        // Each pair (p, q) holds the condition p*t <= q for one rectangle edge, where t runs from
        // 0 to 1 along the segment.
        ReadOnlySpan<(double P, double Q)> tests =
        [
            (-dx, X1 - x),
            ( dx, right - X1),
            (-dy, Y1 - y),
            ( dy, bottom - Y1),
        ];
        foreach (var (p, q) in tests)
        {
            // A segment parallel to an edge is wholly outside if it lies on the wrong side of that
            // edge.
            if (Math.Abs(p) < 1e-9)
            {
                if (q < 0)
                    return 0.0;
            }
            else
            {
                var t = q / p;
                // When p is negative the segment enters across that edge, so t raises tEnter; when
                // p is positive it leaves, so t lowers tExit.
                if (p < 0)
                {
                    if (t > tExit) return 0.0;
                    if (t > tEnter) tEnter = t;
                }
                else
                {
                    if (t < tEnter) return 0.0;
                    if (t < tExit) tExit = t;
                }
            }
        }
        // The clipped fraction of t times the full length; (0,0)-(10,0) against x=2, width=4 gives
        // tEnter=0.2 and tExit=0.6, so 4.
        return tExit <= tEnter ? 0.0 : (tExit - tEnter) * Length;
    }
}
