/*
 * Builds the polyline for a Process link between two port anchors. Route picks the shape from the
 * mode: Direct joins the anchors, Manual places rounded waypoints between them, and any other mode
 * goes to Orthogonal, which adds straight leads out of and into each port and then right-angle
 * bends. Every returned path comes from Normalize, which rounds, deduplicates and thins the
 * points. TryValidateWaypoints checks manual waypoints separately, and Route does not call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrareTor.ProjectModel
{
    /// <summary>Builds and normalises Process link polylines.</summary>
    public static class ProcessRouteRouter
    {
        /// <summary>
        /// Distance of the straight lead out of and into each port before the route may turn.
        /// </summary>
        public const double LeadLength = 24;
        /// <summary>
        /// Number of decimal places kept for every coordinate the router emits.
        /// </summary>
        public const int Precision = 3;

        public static IReadOnlyList<ProcessRoutePoint> Route(
            ProcessPortAnchor from,
            ProcessPortAnchor to,
            ProcessRouteMode mode,
            IEnumerable<ProcessWaypoint>? manualWaypoints = null)
        {
            // With Manual and null waypoints the result matches Direct, because only the two
            // anchors remain.
            return mode switch
            {
                ProcessRouteMode.Direct => Normalize([new ProcessRoutePoint(from.X, from.Y), new ProcessRoutePoint(to.X, to.Y)]),
                ProcessRouteMode.Manual => Normalize([
                    new ProcessRoutePoint(from.X, from.Y),
                    .. (manualWaypoints ?? Array.Empty<ProcessWaypoint>()).Select(point => new ProcessRoutePoint(Round(point.X), Round(point.Y))),
                    new ProcessRoutePoint(to.X, to.Y)
                ]),
                _ => Orthogonal(from, to)
            };
        }

        public static IReadOnlyList<ProcessRoutePoint> Orthogonal(ProcessPortAnchor from, ProcessPortAnchor to)
        {
            var start = new ProcessRoutePoint(from.X, from.Y);
            var finish = new ProcessRoutePoint(to.X, to.Y);
            var fromDirection = from.Outward;
            var toDirection = to.Outward;
            // A zero outward vector gives no direction for a lead, so the route falls back to one
            // straight segment.
            if ((fromDirection.X == 0 && fromDirection.Y == 0) || (toDirection.X == 0 && toDirection.Y == 0))
            {
                return Normalize([start, finish]);
            }

            // For example, an anchor at (100,50) with outward (1,0) gives an exit point at
            // (124,50).
            var exit = new ProcessRoutePoint(Round(from.X + fromDirection.X * LeadLength), Round(from.Y + fromDirection.Y * LeadLength));
            var approach = new ProcessRoutePoint(Round(to.X + toDirection.X * LeadLength), Round(to.Y + toDirection.Y * LeadLength));
            var fromHorizontal = fromDirection.X != 0;
            var toHorizontal = toDirection.X != 0;

            // When both leads are horizontal, the route makes a Z shape whose vertical jog sits
            // halfway. Exit X 124 and approach X 176 put the jog at X 150.
            if (fromHorizontal && toHorizontal)
            {
                var middle = Round((exit.X + approach.X) / 2);
                return Normalize([
                    start, exit,
                    new ProcessRoutePoint(middle, exit.Y),
                    new ProcessRoutePoint(middle, approach.Y),
                    approach, finish
                ]);
            }

            // When both leads are vertical, the same Z shape is used but turned, with a horizontal
            // jog at the mid Y.
            if (!fromHorizontal && !toHorizontal)
            {
                var middle = Round((exit.Y + approach.Y) / 2);
                return Normalize([
                    start, exit,
                    new ProcessRoutePoint(exit.X, middle),
                    new ProcessRoutePoint(approach.X, middle),
                    approach, finish
                ]);
            }

            // When one lead is horizontal and the other vertical, a single corner joins them. It
            // takes the Y of the horizontal lead and the X of the vertical lead.
            var corner = fromHorizontal
                ? new ProcessRoutePoint(approach.X, exit.Y)
                : new ProcessRoutePoint(exit.X, approach.Y);
            return Normalize([start, exit, corner, approach, finish]);
        }

        public static IReadOnlyList<ProcessRoutePoint> Normalize(IEnumerable<ProcessRoutePoint> points)
        {
            ArgumentNullException.ThrowIfNull(points);
            var rounded = new List<ProcessRoutePoint>();
            foreach (var point in points)
            {
                // Points that are NaN or infinite are dropped silently and do not raise an error.
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) continue;
                var normalized = new ProcessRoutePoint(Round(point.X), Round(point.Y));
                // A point that matches the previous kept point within half a rounding step is a
                // duplicate.
                if (rounded.Count > 0 && Same(rounded[^1], normalized)) continue;
                rounded.Add(normalized);
            }

            var simplified = new List<ProcessRoutePoint>(rounded.Count);
            for (var index = 0; index < rounded.Count; index++)
            {
                var previous = index > 0 ? rounded[index - 1] : rounded[index];
                var next = index < rounded.Count - 1 ? rounded[index + 1] : rounded[index];
                var current = rounded[index];
                // An interior point is removed only if it is collinear with its neighbours and the
                // path keeps going the same way (non-negative dot product). For (0,0),(5,0),(10,0)
                // the middle point goes. For (0,0),(10,0),(5,0) it stays, because the dot product
                // is -50 and marks a reversal.
                if (index > 0 && index < rounded.Count - 1 && Collinear(previous, current, next)
                    && (current.X - previous.X) * (next.X - current.X) + (current.Y - previous.Y) * (next.Y - current.Y) >= 0)
                {
                    continue;
                }

                simplified.Add(current);
            }

            return simplified;
        }

        public static bool TryValidateWaypoints(
            IEnumerable<ProcessWaypoint>? waypoints,
            out string error)
        {
            error = string.Empty;
            // Null counts as no waypoints, which is valid.
            var points = waypoints?.ToArray() ?? Array.Empty<ProcessWaypoint>();
            if (points.Length == 0) return true;
            if (points.Length > 32)
            {
                error = $"A manual route accepts at most 32 waypoints; {points.Length} were given.";
                return false;
            }

            foreach (var point in points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                {
                    error = "Every manual waypoint needs finite x and y coordinates.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Midpoints round away from zero, so negative coordinates round the same way as positive
        /// ones.
        /// </summary>
        private static double Round(double value) => Math.Round(value, Precision, MidpointRounding.AwayFromZero);

        private static bool Same(ProcessRoutePoint left, ProcessRoutePoint right)
            => Math.Abs(left.X - right.X) < 0.0005 && Math.Abs(left.Y - right.Y) < 0.0005;

        /// <summary>
        /// Compares the cross product of the two edge vectors with a small tolerance. That product
        /// is twice the triangle's area, so it is near zero only when the three points lie on one
        /// line.
        /// </summary>
        private static bool Collinear(
            ProcessRoutePoint first,
            ProcessRoutePoint second,
            ProcessRoutePoint third)
            => Math.Abs((second.X - first.X) * (third.Y - first.Y) - (second.Y - first.Y) * (third.X - first.X)) < 0.0005;
    }
}
