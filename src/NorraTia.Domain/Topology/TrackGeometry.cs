namespace NorraTia.Domain.Topology;

/// <summary>
/// Pure, stateless geometry calculator for curved track connections.
/// No Blazor or JS dependencies -- fully unit-testable.
///
/// All distance values are in real-world mm to stay consistent with
/// the cm ruler and grid spacing used in the topology canvas.
/// </summary>
public static class TrackGeometry
{
    /// <summary>
    /// Euclidean distance between two 2D points.
    /// </summary>
    public static double Distance(double x1, double y1, double x2, double y2)
        => Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));

    /// <summary>
    /// Arc length of a curve: S = r * Δθ where Δθ is in radians.
    /// <paramref name="radiusMm"/> must be > 0.
    /// </summary>
    public static double ArcLength(double radiusMm, double angleDegrees)
        => radiusMm * angleDegrees * Math.PI / 180.0;

    /// <summary>
    /// Compute the angle at the apex of a frog (crossing point) given frog number N.
    /// </summary>
    public static double FrogAngleDegrees(double frogNumber)
        => (2.0 * Math.Atan(1.0 / (2.0 * frogNumber))) * 180.0 / Math.PI;

    /// <summary>
    /// Midpoint between two 2D points.
    /// </summary>
    public static (double X, double Y) Midpoint(double x1, double y1, double x2, double y2)
        => ((x1 + x2) / 2.0, (y1 + y2) / 2.0);

    /// <summary>
    /// Bearing angle in degrees the line from (x1,y1) to (x2,y2):
    /// 0 = East, 90 = North (SVG y-down convention so North = upward), 180 = West, 270 = South.
    /// </summary>
    public static double AngleDegrees(double x1, double y1, double x2, double y2)
        => ((Math.Atan2(-(y2 - y1), x2 - x1) * 180.0 / Math.PI) + 360.0) % 360.0;

    /// <summary>
    /// Nearest point on segment AB to point P. Returns the projected point and
    /// the interpolation parameter t ∈ [0, 1] (0 = A, 1 = B). Callers can use the
    /// returned point for split previews and hit detection.
    /// </summary>
    public static (double X, double Y, double T) NearestPointOnSegment(
        double px, double py, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double lenSq = dx * dx + dy * dy;

        // A segment whose squared length is under 1e-10 is treated as the point A, with t = 0.
        // This avoids dividing by zero below.
        if (lenSq < 1e-10)
            return (ax, ay, 0.0);

        // Projects P onto the infinite line AB. Example: A(0,0), B(10,0), P(4,3) gives t = 0.4 and
        // the point (4,0).
        double t = ((px - ax) * dx + (py - ay) * dy) / lenSq;
        // Clamping snaps points beyond either end to that end. P(15,2) gives t = 1, which is B.
        t = Math.Clamp(t, 0.0, 1.0);

        return (ax + t * dx, ay + t * dy, t);
    }

    /// <summary>
    /// Distance from point P to the nearest point on segment AB.
    /// Returns 0 when P lies exactly on the segment.
    /// </summary>
    public static double PointToSegmentDistance(
        double px, double py, double ax, double ay, double bx, double by)
    {
        // Measures to the clamped point, so P(4,3) against (0,0)-(10,0) is 3, and P(15,0) is 5.
        var (cx, cy, _) = NearestPointOnSegment(px, py, ax, ay, bx, by);
        return Distance(px, py, cx, cy);
    }

    /// <summary>
    /// Compute the split point on a segment at interpolation parameter t.
    /// Returns the world coordinates of the split point.
    /// </summary>
    public static (double X, double Y) SplitSegmentAt(
        double ax, double ay, double bx, double by, double t)
        => (ax + t * (bx - ax), ay + t * (by - ay));

    /// <summary>
    /// Returns true when (ax,ay) is within <paramref name="threshold"/> of point (bx,by).
    /// </summary>
    public static bool IsPointNear(
        double ax, double ay, double bx, double by, double threshold)
        => Distance(ax, ay, bx, by) <= threshold;

    /// <summary>
    /// For a quadratic bezier from A to B with a perpendicular bulge, compute
    /// the control point along the segment's perpendicular bisector.
    /// bulge &lt; 0 curves to the left, &gt; 0 curves to the right, 0 = straight line.
    /// </summary>
    public static (double X, double Y) ComputeArcControlPoint(
        double ax, double ay, double bx, double by, double bulge)
    {
        // The normal is not normalized, so bulge is a fraction of the segment length. Example:
        // A(0,0), B(10,0), bulge 0.5 gives (5,5).
        var (mx, my) = Midpoint(ax, ay, bx, by);

        // Direction of travel A -> B
        double vx = bx - ax;
        double vy = by - ay;

        // Left-hand normal: (-vy, vx)
        double nx = -vy;
        double ny = vx;

        return (mx + nx * bulge, my + ny * bulge);
    }

    /// <summary>
    /// Intersect two segments, each defined by its two end points.
    /// Returns true and writes the intersection (ix, iy) if the segments cross.
    /// </summary>
    public static bool SegmentsIntersect(
        double ax1, double ay1, double ax2, double ay2,
        double bx1, double by1, double bx2, double by2,
        out double ix, out double iy)
    {
        // On a false result the outputs stay 0,0.
        ix = iy = 0.0;
        // Parallel and collinear segments give a near-zero denominator and return false, even when
        // they overlap.
        double denom = (ax1 - ax2) * (by1 - by2) - (ay1 - ay2) * (bx1 - bx2);
        if (Math.Abs(denom) < 1e-10)
            return false;

        // t is the position along the first segment and u along the second. Both must lie in
        // [0,1], so touching at an endpoint counts as a crossing.
        double t = ((ax1 - bx1) * (by1 - by2) - (ay1 - by1) * (bx1 - bx2)) / denom;
        double u = -((ax1 - ax2) * (ay1 - by1) - (ay1 - ay2) * (ax1 - bx1)) / denom;

        if (t < 0 || t > 1 || u < 0 || u > 1)
            return false;

        ix = ax1 + t * (ax2 - ax1);
        iy = ay1 + t * (ay2 - ay1);
        return true;
    }
}
