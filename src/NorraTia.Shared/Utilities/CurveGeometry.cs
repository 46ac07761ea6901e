using NorraTia.Shared.Models;

namespace NorraTia.Shared.Utilities;

/// <summary>
/// Geometry calculations for track curves including Bezier curves, arcs, and easements.
/// All coordinates are in inches unless otherwise specified.
/// </summary>
public static class CurveGeometry
{
    /// <summary>
    /// Represents the type of geometry connection.
    /// </summary>
    public enum GeometryType
    {
        Straight,
        SimpleArc,
        SCurve,
        Compound
    }

    /// <summary>
    /// Result of path analysis between two endpoints.
    /// </summary>
    public sealed class PathAnalysis
    {
        public GeometryType Type { get; }
        public double Distance { get; }
        public double AngleDifference { get; }
        public double RequiredRadius { get; }
        public bool IsValid { get; }
        public string? ValidationMessage { get; }

        public PathAnalysis(GeometryType type, double distance, double angleDifference,
            double requiredRadius, bool isValid, string? validationMessage)
        {
            Type = type;
            Distance = distance;
            AngleDifference = angleDifference;
            RequiredRadius = requiredRadius;
            IsValid = isValid;
            ValidationMessage = validationMessage;
        }
    }

    /// <summary>
    /// Bezier curve segment with control points.
    /// </summary>
    public sealed class BezierCurve
    {
        public Point2D Start { get; }
        public Point2D Control1 { get; }
        public Point2D Control2 { get; }
        public Point2D End { get; }

        public BezierCurve(Point2D start, Point2D control1, Point2D control2, Point2D end)
        {
            Start = start;
            Control1 = control1;
            Control2 = control2;
            End = end;
        }
    }

    /// <summary>
    /// Analyzes the connection between two track endpoints.
    /// </summary>
    public static PathAnalysis AnalyzePath(
        Point2D startPos, double startAngleDegrees,
        Point2D endPos, double endAngleDegrees,
        double minimumRadiusInches, double pixelsPerInch)
    {
        // Calculate vector between endpoints
        float dx = endPos.X - startPos.X;
        // Endpoint positions are in pixels; the distance is divided by pixelsPerInch, so a zero
        // scale gives infinity or NaN here.
        float dy = endPos.Y - startPos.Y;
        double distancePx = Math.Sqrt(dx * dx + dy * dy);
        double distanceInches = distancePx / pixelsPerInch;

        // Normalize angles to 0 to 360
        double startAngle = NormalizeAngle(startAngleDegrees);
        double endAngle = NormalizeAngle(endAngleDegrees);

        // Calculate direct angle from start to end
        double directAngle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        directAngle = NormalizeAngle(directAngle);

        // Angle differences
        double angleDiff1 = Math.Abs(NormalizeAngleDiff(startAngle - directAngle));
        // The end tangent is compared with the direct line, since the end heading points in the
        // direction of travel.
        double angleDiff2 = Math.Abs(NormalizeAngleDiff(endAngle - directAngle));
        double totalAngleDiff = Math.Abs(NormalizeAngleDiff(endAngle - startAngle));

        // Determine geometry type
        bool isStraight = angleDiff1 < 5.0 && angleDiff2 < 5.0;

        if (isStraight)
        {
            return new PathAnalysis(GeometryType.Straight, distanceInches, totalAngleDiff,
                0.0, true, null);
        }

        // Calculate required radius for simple arc
        double halfAngleRad = totalAngleDiff / 2.0 * Math.PI / 180.0;
        // Chord formula r = d / (2 sin(θ/2)): a 12" chord turning 90 degrees needs 12 / (2 ×
        // 0.707) ≈ 8.49". Below about 1.15 degrees of turn the radius is treated as unbounded.
        double requiredRadius = halfAngleRad > 0.01
            ? distanceInches / (2.0 * Math.Sin(halfAngleRad))
            : double.MaxValue;

        // Check if simple arc is possible
        bool isValidArc = requiredRadius >= minimumRadiusInches &&
                       IsSameDirectionTurn(startAngle, endAngle, directAngle);

        if (isValidArc)
        {
            return new PathAnalysis(GeometryType.SimpleArc, distanceInches, totalAngleDiff,
                requiredRadius, true, null);
        }

        // Check if S-curve is needed (parallel tracks)
        bool isParallel = IsParallelOffset(startAngle, endAngle);
        // Ends heading within 10 degrees of each other are treated as offset parallels that need
        // an S-curve rather than one arc.
        if (isParallel)
        {
            double lateralOffset = CalculateLateralOffset(startPos, endPos, startAngle, pixelsPerInch);
            double sCurveRadius = CalculateSCurveRadius(distanceInches, lateralOffset);

            if (sCurveRadius >= minimumRadiusInches)
            {
                return new PathAnalysis(GeometryType.SCurve, distanceInches, totalAngleDiff,
                    sCurveRadius, true, null);
            }
        }

        // Compound curve
        return new PathAnalysis(GeometryType.Compound, distanceInches, totalAngleDiff,
            minimumRadiusInches, requiredRadius >= minimumRadiusInches,
            requiredRadius < minimumRadiusInches
                ? $"Required radius ({requiredRadius:F1}\") is less than minimum ({minimumRadiusInches:F1}\")"
                : null);
    }

    /// <summary>
    /// Generates a Bezier curve from start to end with specified tangent directions.
    /// </summary>
    public static BezierCurve GenerateBezierCurve(
        Point2D startPos, double startAngleDegrees,
        Point2D endPos, double endAngleDegrees,
        GeometryType geometryType)
    {
        double startRad = startAngleDegrees * Math.PI / 180.0;
        double endRad = endAngleDegrees * Math.PI / 180.0;

        // Unlike AnalyzePath, this works in the caller's units with no pixelsPerInch scaling.
        float dx = endPos.X - startPos.X;
        float dy = endPos.Y - startPos.Y;
        double distance = Math.Sqrt(dx * dx + dy * dy);

        // Control point distance is 1/3 of total distance for smooth curves
        double controlDistance = distance / 3.0;

        Point2D control1, control2;

        // Spacing the controls at thirds along the chord makes the cubic a straight line traversed
        // at constant speed.
        if (geometryType == GeometryType.Straight)
        {
            // For straight, control points are along the direct line
            control1 = new Point2D(
                startPos.X + (float)(dx / 3.0),
                startPos.Y + (float)(dy / 3.0));
            control2 = new Point2D(
                startPos.X + (float)(2.0 * dx / 3.0),
                startPos.Y + (float)(2.0 * dy / 3.0));
        }
        else
        {
            // For curves, control points follow the entry/exit tangents
            control1 = new Point2D(
                startPos.X + (float)(Math.Cos(startRad) * controlDistance),
                startPos.Y + (float)(Math.Sin(startRad) * controlDistance));
            // The end control is stepped back against the end heading, so the curve arrives
            // travelling along endAngleDegrees.
            control2 = new Point2D(
                endPos.X - (float)(Math.Cos(endRad) * controlDistance),
                endPos.Y - (float)(Math.Sin(endRad) * controlDistance));
        }

        return new BezierCurve(startPos, control1, control2, endPos);
    }

    /// <summary>
    /// Converts a Bezier curve to SVG path data.
    /// </summary>
    public static string ToSvgPath(BezierCurve curve)
    {
        // F2 is formatted with the invariant culture, so the decimal separator is always a period
        // in SVG coordinates.
        return FormattableString.Invariant($"M {curve.Start.X:F2},{curve.Start.Y:F2} ") +
               FormattableString.Invariant($"C {curve.Control1.X:F2},{curve.Control1.Y:F2} ") +
               FormattableString.Invariant($"{curve.Control2.X:F2},{curve.Control2.Y:F2} ") +
               FormattableString.Invariant($"{curve.End.X:F2},{curve.End.Y:F2}");
    }

    /// <summary>
    /// Calculates the length of a Bezier curve using numerical approximation.
    /// </summary>
    public static double CalculateBezierLength(BezierCurve curve, int segments = 20)
    {
        double length = 0.0;
        Point2D prev = curve.Start;

        // Chord sum of equal-t steps; it always slightly underestimates the true length, and more
        // segments close the gap. Zero segments gives NaN.
        for (int i = 1; i <= segments; i++)
        {
            double t = (double)i / segments;
            Point2D point = EvaluateBezier(curve, t);

            float dx = point.X - prev.X;
            float dy = point.Y - prev.Y;
            length += Math.Sqrt(dx * dx + dy * dy);

            prev = point;
        }

        return length;
    }

    /// <summary>
    /// Evaluates a Bezier curve at parameter t (0.0 to 1.0).
    /// </summary>
    public static Point2D EvaluateBezier(BezierCurve curve, double t)
    {
        // Bernstein form of the cubic; t = 0 gives Start and t = 1 gives End exactly apart from
        // float rounding.
        double mt = 1.0 - t;
        double mt2 = mt * mt;
        double t2 = t * t;
        double mt3 = mt2 * mt;
        double t3 = t2 * t;

        double x = mt3 * curve.Start.X +
                   3.0 * mt2 * t * curve.Control1.X +
                   3.0 * mt * t2 * curve.Control2.X +
                   t3 * curve.End.X;

        double y = mt3 * curve.Start.Y +
                   3.0 * mt2 * t * curve.Control1.Y +
                   3.0 * mt * t2 * curve.Control2.Y +
                   t3 * curve.End.Y;

        return new Point2D((float)x, (float)y);
    }

    /// <summary>
    /// Calculates tangent angle at a point along the Bezier curve.
    /// </summary>
    public static double CalculateTangentAngle(BezierCurve curve, double t)
    {
        double mt = 1.0 - t;

        // First derivative of the cubic. If the control point coincides with the endpoint, the
        // derivative at that end is zero and Atan2 returns 0.
        double dx = 3.0 * mt * mt * (curve.Control1.X - curve.Start.X) +
                    6.0 * mt * t * (curve.Control2.X - curve.Control1.X) +
                    3.0 * t * t * (curve.End.X - curve.Control2.X);

        double dy = 3.0 * mt * mt * (curve.Control1.Y - curve.Start.Y) +
                    6.0 * mt * t * (curve.Control2.Y - curve.Control1.Y) +
                    3.0 * t * t * (curve.End.Y - curve.Control2.Y);

        // Result is in −180 to 180 degrees, not normalised to 0 to 360 like the angles in
        // AnalyzePath.
        return Math.Atan2(dy, dx) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Generates arc points for transition easement (clothoid/spiral).
    /// </summary>
    public static List<Point2D> GenerateEasementPoints(
        Point2D start, double startAngle, double targetRadius,
        double easementLength, int segments = 10)
    {
        var points = new List<Point2D>();
        double startRad = startAngle * Math.PI / 180.0;

        for (int i = 0; i <= segments; i++)
        {
            double t = (double)i / segments;
            double curveLength = t * easementLength;
            // Curvature rises linearly from 0 to 1/targetRadius at the full easement length, the
            // clothoid rule.
            double curvature = curveLength / (targetRadius * easementLength);
            // Heading equals the integral of the curvature, κs/2. Each point is projected along
            // this single heading rather than integrated step by step, so positions are
            // approximate.
            double angle = startRad + curvature * curveLength / 2.0;

            float x = start.X + (float)(curveLength * Math.Cos(angle));
            float y = start.Y + (float)(curveLength * Math.Sin(angle));
            points.Add(new Point2D(x, y));
        }

        return points;
    }

    private static double NormalizeAngle(double angle)
    {
        // The C# remainder keeps the sign of the dividend, so negative inputs need the added 360
        // to land in 0 to 360.
        angle %= 360.0;
        if (angle < 0) angle += 360.0;
        return angle;
    }

    private static double NormalizeAngleDiff(double diff)
    {
        while (diff > 180.0) diff -= 360.0;
        while (diff < -180.0) diff += 360.0;
        return diff;
    }

    private static bool IsSameDirectionTurn(double startAngle, double endAngle, double directAngle)
    {
        double diff1 = NormalizeAngleDiff(startAngle - directAngle);
        double diff2 = NormalizeAngleDiff(endAngle - NormalizeAngle(directAngle + 180.0));

        // Both end deviations on the same side of the chord means one constant-direction arc can
        // join them. A zero deviation matches either side.
        return (diff1 >= 0 && diff2 >= 0) || (diff1 <= 0 && diff2 <= 0);
    }

    private static bool IsParallelOffset(double startAngle, double endAngle)
    {
        return Math.Abs(NormalizeAngleDiff(startAngle - endAngle)) < 10.0;
    }

    private static double CalculateLateralOffset(Point2D start, Point2D end,
        double angle, double pixelsPerInch)
    {
        // Projects the displacement onto the normal of the start heading, giving the sideways gap
        // between parallel tracks.
        double rad = angle * Math.PI / 180.0 + Math.PI / 2.0;
        float dx = end.X - start.X;
        float dy = end.Y - start.Y;
        double offset = Math.Abs(dx * Math.Cos(rad) + dy * Math.Sin(rad));
        return offset / pixelsPerInch;
    }

    private static double CalculateSCurveRadius(double longitudinalDistance, double lateralOffset)
    {
        if (lateralOffset < 0.01)
            return double.MaxValue;

        // Two equal opposite arcs covering longitudinal distance L and offset h each need R = (L²
        // + h²) / (4h). For example, L = 24 and h = 2 give R = 580/8 = 72.5.
        return (longitudinalDistance * longitudinalDistance + lateralOffset * lateralOffset) /
               (4.0 * lateralOffset);
    }
}
