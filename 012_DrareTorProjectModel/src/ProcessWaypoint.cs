/*
 * A mutable 2D point whose text form is culture-independent.
 */
using System.Globalization;

namespace DrareTor.ProjectModel;

public sealed class ProcessWaypoint
{
    public ProcessWaypoint()
    {
    }

    public ProcessWaypoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>
    /// Invariant culture keeps a dot decimal separator, so (1.5, 2) prints as "(1.5,2)" under any
    /// culture.
    /// </summary>
    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"({X},{Y})");
}
