/*
 * Supplies the geometry for layout analysis: an axis-aligned rectangle built from a scene node's
 * position and size, with overlap, containment and distance tests, and a segment that measures how
 * much of its length lies inside such a rectangle. Both are immutable value records.
 */
using System.Text.Json.Serialization;

namespace DrareTor.Studio.Services.Agent;

public readonly record struct LayoutRect(
    double X,
    double Y,
    double Width,
    double Height)
{
    /// <summary>
    /// Derived values are kept out of JSON so only the four stored fields are serialized.
    /// </summary>
    [JsonIgnore]
    public double Right => X + Width;

    [JsonIgnore]
    public double Bottom => Y + Height;

    [JsonIgnore]
    public double Area => Width * Height;

    [JsonIgnore]
    public bool IsDegenerate => Width <= 0 || Height <= 0;

    public static LayoutRect FromNode(
        DrareTor.ProjectModel.SceneNode node)
    {
        return new(
            node.X,
            node.Y,
            node.Width,
            node.Height);
    }

    public bool Intersects(
        LayoutRect other,
        double tolerance = 0)
    {
        // A positive tolerance pulls each edge inward, so touching or barely overlapping
        // rectangles do not count; with tolerance 0.5, spans 0–10 and 9.6–20 do not intersect.
        return X < other.Right - tolerance &&
               other.X < Right - tolerance &&
               Y < other.Bottom - tolerance &&
               other.Y < Bottom - tolerance;
    }

    public LayoutRect? Intersection(LayoutRect other)
    {
        var left = Math.Max(X, other.X);
        var top = Math.Max(Y, other.Y);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);

        // Rectangles that only touch give zero width or height, which returns null rather than an
        // empty rectangle.
        if (right <= left || bottom <= top)
            return null;

        return new(left, top, right - left, bottom - top);
    }

    public bool Contains(
        LayoutRect other,
        double tolerance = 0)
    {
        return other.X >= X - tolerance &&
               other.Y >= Y - tolerance &&
               other.Right <= Right + tolerance &&
               other.Bottom <= Bottom + tolerance;
    }

    public double GapTo(LayoutRect other)
    {
        // Each axis gap is clamped at zero, so overlapping rectangles give 0 and diagonal
        // separation gives the corner distance, e.g. gaps 3 and 4 give 5.
        var horizontalGap = Math.Max(
            0,
            Math.Max(X - other.Right, other.X - Right));

        var verticalGap = Math.Max(
            0,
            Math.Max(Y - other.Bottom, other.Y - Bottom));

        return Math.Sqrt(
            horizontalGap * horizontalGap +
            verticalGap * verticalGap);
    }
}

public readonly record struct LayoutSegment(
    double X1,
    double Y1,
    double X2,
    double Y2)
{
    public double Length =>
        Math.Sqrt(
            (X2 - X1) * (X2 - X1) +
            (Y2 - Y1) * (Y2 - Y1));

    /// <summary>
    /// Clips with the Liang–Barsky method: each edge narrows the parameter range 0..1, and what
    /// remains is scaled by Length; (0,0)-(10,0) against x 2 width 4 narrows to 0.2..0.6, giving 4.
    /// </summary>
    public double LengthInside(LayoutRect rect)
    {
        var dx = X2 - X1;
        var dy = Y2 - Y1;

        var parameterFrom = 0d;
        var parameterTo = 1d;

        (double Direction, double Position)[] constraints =
        [
            (-dx, X1 - rect.X),
            ( dx, rect.Right - X1),
            (-dy, Y1 - rect.Y),
            ( dy, rect.Bottom - Y1),
        ];

        foreach (var constraint in constraints)
        {
            var direction = constraint.Direction;
            var position = constraint.Position;

            // A segment parallel to this edge lies wholly outside it, giving 0, or is not limited
            // by it.
            if (Math.Abs(direction) < 1e-9)
            {
                if (position < 0)
                    return 0;

                continue;
            }

            var ratio = position / direction;

            if (direction < 0)
            {
                if (ratio > parameterTo)
                    return 0;

                if (ratio > parameterFrom)
                    parameterFrom = ratio;
            }
            else
            {
                if (ratio < parameterFrom)
                    return 0;

                if (ratio < parameterTo)
                    parameterTo = ratio;
            }
        }

        return parameterTo > parameterFrom
            ? (parameterTo - parameterFrom) * Length
            : 0;
    }
}
