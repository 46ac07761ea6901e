namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Monotone-preserving cubic Hermite spline (Fritsch-Carlson method).
/// Used for DCC curve-fitting where each interpolated point must not exceed
/// the surrounding anchor points — otherwise the decoder clamps to its max value.
/// </summary>
public sealed class MonotonicCubicSpline
{
    private readonly double[] _xs;
    private readonly double[] _ys;
    private readonly double[] _ms;

    public int PointCount => _xs.Length;
    public double MinX => _xs.Length > 0 ? _xs[0] : 0;
    public double MaxX => _xs.Length > 0 ? _xs[^1] : 0;

    private MonotonicCubicSpline(double[] xs, double[] ys, double[] ms)
    {
        _xs = xs;
        _ys = ys;
        _ms = ms;
    }

    /// <summary>
    /// Creates a spline from anchor points. Points must be sorted by X ascending.
    /// Returns null if fewer than 2 points.
    /// </summary>
    public static MonotonicCubicSpline? Create(IReadOnlyList<(double X, double Y)> points)
    {
        if (points.Count < 2)
            return null;

        var n = points.Count;
        var xs = new double[n];
        var ys = new double[n];

        for (var i = 0; i < n; i++)
        {
            xs[i] = points[i].X;
            ys[i] = points[i].Y;
        }

        // Compute secants (slopes between consecutive points)
        var secants = new double[n - 1];
        for (var i = 0; i < n - 1; i++)
        {
            var h = xs[i + 1] - xs[i];
            if (h <= 0)
                throw new ArgumentException("X values must be strictly increasing");
            secants[i] = (ys[i + 1] - ys[i]) / h;
        }

        // Compute tangents using Fritsch-Carlson method
        var ms = new double[n];

        // Endpoint tangents: use the secant directly (boundary condition)
        ms[0] = secants[0];
        // For exactly two points both tangents equal the single secant, so the curve is the
        // straight line between them.
        ms[n - 1] = secants[n - 2];

        // Interior tangents: average of adjacent secants, zero at a local extremum
        for (var i = 1; i < n - 1; i++)
        {
            ms[i] = secants[i - 1] * secants[i] <= 0 ? 0 : (secants[i - 1] + secants[i]) / 2.0;
        }

        // Fritsch-Carlson monotonicity enforcement:
        // For each interval where the secant is non-zero,
        // constrain alpha^2 + beta^2 <= 9 to prevent overshoot
        for (var i = 0; i < n - 1; i++)
        {
            // Secants below 1e-12 count as flat; zeroing both tangents keeps the segment exactly
            // level instead of bulging.
            if (Math.Abs(secants[i]) < 1e-12)
            {
                // Flat segment: both endpoint tangents must be zero
                ms[i] = 0;
                ms[i + 1] = 0;
            }
            else
            {
                // alpha and beta are each tangent divided by the segment secant; a tangent of the
                // opposite sign gives a negative ratio, which this loop leaves unchanged.
                var alpha = ms[i] / secants[i];
                var beta = ms[i + 1] / secants[i];
                var magnitude = Math.Sqrt(alpha * alpha + beta * beta);

                if (magnitude > 3.0)
                {
                    // Scaling both tangents by 3/magnitude puts the pair on the circle of radius
                    // 3, e.g. alpha = beta = 3 (magnitude ~4.24) becomes about 2.12 each.
                    var scale = 3.0 / magnitude;
                    ms[i] = scale * alpha * secants[i];
                    ms[i + 1] = scale * beta * secants[i];
                }
            }
        }

        return new MonotonicCubicSpline(xs, ys, ms);
    }

    /// <summary>
    /// Evaluates the spline at position x. Beyond the domain endpoints,
    /// extends the endpoint tangent linearly (no extrapolation overshoot).
    /// </summary>
    public double Interpolate(double x)
    {
        // Create rejects fewer than 2 points, so n is at least 2 and the endpoint checks below
        // cannot index an empty array.
        var n = _xs.Length;

        // Beyond left: extend slope of first segment
        if (x <= _xs[0])
            return _ys[0] + _ms[0] * (x - _xs[0]);

        // Beyond right: extend slope of last segment
        if (x >= _xs[n - 1])
            return _ys[n - 1] + _ms[n - 1] * (x - _xs[n - 1]);

        // Find the segment containing x
        var i = 0;
        // The search runs from the right; x is strictly inside the domain here, so a segment j
        // with _xs[j] <= x always exists.
        for (var j = n - 2; j >= 0; j--)
        {
            if (_xs[j] <= x)
            {
                i = j;
                break;
            }
        }

        // Hermite cubic interpolation
        var h = _xs[i + 1] - _xs[i];
        // t runs 0 to 1 across the segment; the tangents are multiplied by h below because they
        // are slopes per unit x, not per unit t.
        var t = (x - _xs[i]) / h;
        var t2 = t * t;
        var t3 = t2 * t;

        var h00 = 2 * t3 - 3 * t2 + 1;
        var h10 = t3 - 2 * t2 + t;
        var h01 = -2 * t3 + 3 * t2;
        var h11 = t3 - t2;

        return h00 * _ys[i] + h10 * h * _ms[i] + h01 * _ys[i + 1] + h11 * h * _ms[i + 1];
    }

    /// <summary>
    /// Generates speed values for speed steps 0 through maxSpeedStep (inclusive).
    /// </summary>
    public decimal[] GenerateFullSpeedCurve(int maxSpeedStep = 128)
    {
        // The array has maxSpeedStep + 1 entries, so index equals speed step; the default of 128
        // gives 129 values.
        var result = new decimal[maxSpeedStep + 1];

        for (var step = 0; step <= maxSpeedStep; step++)
        {
            var value = Interpolate(step);
            // Clamp to non-negative (DCC speeds are never negative)
            result[step] = Math.Max(0, (decimal)value);
        }

        return result;
    }

    /// <summary>
    /// Generates chart-friendly points from step 1 (excluding stop at 0) through maxSpeedStep.
    /// </summary>
    public IReadOnlyList<(int SpeedStep, decimal Speed)> GenerateChartPoints(int maxSpeedStep = 128)
    {
        var result = new List<(int SpeedStep, decimal Speed)>();

        for (var step = 1; step <= maxSpeedStep; step++)
        {
            var value = Interpolate(step);
            // Negative values from left extrapolation are clamped to zero, same as in the full
            // curve.
            result.Add((step, Math.Max(0, (decimal)value)));
        }

        return result;
    }
}
