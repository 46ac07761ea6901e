namespace NorraTia.Shared.Models;
/// <summary>
/// Represents a 2D point with X and Y coordinates in layout space.
/// </summary>
public record struct Point2D(float X, float Y)
{
/// <summary>
/// Origin point (0, 0).
/// </summary>
public static Point2D Zero => new(0, 0);
/// <summary>
/// Calculate distance to another point.
/// </summary>
public double DistanceTo(Point2D other) =>
Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2));
}
