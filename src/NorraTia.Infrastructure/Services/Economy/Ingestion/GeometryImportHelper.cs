namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Pure, dependency-light geometry helpers for the economy / line ingestion pipeline.
/// Reads WGS84 geometry (GeoJSON) and derives the quantities the importers write:
/// a representative lat/lon for stations / arterials and a line-edge length.
/// </summary>
/// <remarks>
/// All maths is deterministic and stateless: no DI resolution, no DbContext, no I/O.
/// </remarks>
public static class GeometryImportHelper
{
    /// <summary>Mean Earth radius (IUGG mean) used by <see cref="HaversineKm"/>, in kilometres.</summary>
    public const double EarthRadiusKm = 6371.0088;

    // Shared GeoJSON reader used by TryReadGeometry.
    private static readonly NetTopologySuite.IO.GeoJsonReader Reader = new();

    /// <summary>A WGS84 lat/lon pair in fully-qualified <see cref="decimal"/> degrees.</summary>
    /// <param name="Latitude">WGS84 degrees, -90..90.</param>
    /// <param name="Longitude">WGS84 degrees, -180..180.</param>
    public readonly record struct LatLon(decimal Latitude, decimal Longitude);

    /// <summary>
    /// Extracts a representative WGS84 point from a GeoJSON string: the Point coordinate,
    /// or the interior point of any other geometry. Returns <c>null</c> when the input is blank,
    /// unparseable, or geometry-less (never throws).
    /// </summary>
    /// <param name="geoJson">A GeoJSON Point / LineString string, or null/empty.</param>
    public static LatLon? ParseRepresentativePoint(string? geoJson)
    {
        var geometry = TryReadGeometry(geoJson);

        // An empty geometry has no coordinate, so it is rejected here before InteriorPoint or
        // Coordinate would be read.
        if (geometry is null || geometry.IsEmpty)
        {
            return null;
        }

        // A Point is used as is. Any other type uses InteriorPoint, which lies on the geometry
        // itself, unlike a centroid that can fall outside a curved line or a concave polygon.
        var point = geometry.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.Point
            ? (NetTopologySuite.Geometries.Point)geometry
            : geometry.InteriorPoint; // line / polygon → deterministic interior anchor
        return ToLatLon(point.Coordinate);
    }

    /// <summary>
    /// Extracts every coordinate vertex (in order) from a GeoJSON geometry, in WGS84 lat/lon.
    /// Used to derive an edge / river-reach distance by summing consecutive-vertex Haversine
    /// segments. Empty list when blank / unparseable / empty.
    /// </summary>
    /// <param name="geoJson">A GeoJSON LineString string, or null/empty.</param>
    public static IReadOnlyList<LatLon> ParseLineVertices(string? geoJson)
    {
        var geometry = TryReadGeometry(geoJson);

        if (geometry is null || geometry.IsEmpty)
        {
            return [];
        }

        // Coordinates on a LineString are exactly its ordered vertices (X = lon, Y = lat).
        return geometry.Coordinates.Select(ToLatLon).ToList();
    }

    /// <summary>
    /// Great-circle distance between two WGS84 points in kilometres, via the haversine
    /// formula (inputs in degrees, internally converted to radians).
    /// Always ≥ 0; identical points return 0. Edge case: antipodal / polar inputs clamp the
    /// inner sqrt argument to 1 so Asin/Sqrt never NaN at the boundary.
    /// </summary>
    public static decimal HaversineKm(LatLon a, LatLon b)
    {
        return HaversineKm(
            (double)a.Latitude, (double)a.Longitude,
            (double)b.Latitude, (double)b.Longitude);
    }

    /// <summary>Great-circle distance in kilometres between two raw WGS84 (lat, lon) pairs, in degrees.</summary>
    /// <param name="latA">Latitude A, WGS84 degrees.</param>
    /// <param name="lonA">Longitude A, WGS84 degrees.</param>
    /// <param name="latB">Latitude B, WGS84 degrees.</param>
    /// <param name="lonB">Longitude B, WGS84 degrees.</param>
    public static decimal HaversineKm(double latA, double lonA, double latB, double lonB)
    {
        double dLat = ToRadians(latB - latA);
        double dLon = ToRadians(lonB - lonA);

        double lat1 = ToRadians(latA);
        double lat2 = ToRadians(latB);

        // haA is the haversine of the central angle, kept in 0..1. Example: for (0,0) to (0,1),
        // dLat = 0 and dLon ≈ 0.017453 rad, so haA ≈ 7.615e-5, c ≈ 0.017453 and the distance ≈
        // 111.19 km.
        double haA = (Math.Sin(dLat / 2) * Math.Sin(dLat / 2))
            + (Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2));
        // Asin is only defined on [-1, 1], and rounding can push sqrt(haA) a hair above 1 for
        // near-antipodal points, so Min clamps it first; without the clamp the result would be NaN
        // and the decimal cast would throw.
        double c = 2 * Math.Asin(Math.Min(1.0, Math.Sqrt(haA)));

        // The double-to-decimal cast throws OverflowException on NaN or infinity, so a NaN degree
        // input surfaces here as an exception rather than as a bad distance.
        return (decimal)(EarthRadiusKm * c);
    }

    /// <summary>
    /// Sums consecutive-vertex Haversine segments along an ordered polyline. Used to derive a
    /// river-reach / trade-corridor distance from a real LineString geometry.
    /// Fewer than two vertices → 0 km.
    /// </summary>
    /// <param name="vertices">Ordered WGS84 vertices of the polyline.</param>
    public static decimal PolylineLengthKm(IReadOnlyList<LatLon> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);

        if (vertices.Count < 2)
        {
            return 0m;
        }

        decimal total = 0m;
        // The loop starts at 1 so every segment joins vertex i-1 to vertex i. A closed ring counts
        // its closing segment, and repeated vertices add 0 km.
        for (int i = 1; i < vertices.Count; i++)
        {
            total += HaversineKm(vertices[i - 1], vertices[i]);
        }

        return total;
    }

    /// <summary>
    /// Derives an edge / segment distance (km) from a LineString geometry when one is present,
    /// falling back to the great-circle distance between the two endpoint nodes when the edge
    /// carries no geometry.
    /// </summary>
    /// <param name="lineGeoJson">The edge's LineString GeoJSON, or null/empty.</param>
    /// <param name="from">Origin endpoint (WGS84) — used only as a fallback.</param>
    /// <param name="to">Destination endpoint (WGS84) — used only as a fallback.</param>
    public static decimal DeriveEdgeDistanceKm(string? lineGeoJson, LatLon from, LatLon to)
    {
        var vertices = ParseLineVertices(lineGeoJson);

        // A single vertex gives no length, so two vertices is the threshold for trusting the
        // geometry; below that the straight endpoint-to-endpoint distance is used.
        return vertices.Count >= 2
            ? PolylineLengthKm(vertices)
            : HaversineKm(from, to);
    }

    private static NetTopologySuite.Geometries.Geometry? TryReadGeometry(string? geoJson)
    {
        if (string.IsNullOrWhiteSpace(geoJson))
        {
            return null;
        }

        try
        {
            // Unwrap a Feature and accept a raw geometry object otherwise.
            string trimmed = geoJson.TrimStart();
            // This is a cheap text check for a Feature, not a parse. Any string holding both
            // "type" and "Feature" goes to the Feature reader, FeatureCollection included. Parse
            // errors from either reader are caught below.
            if (trimmed.Contains("\"type\"", StringComparison.OrdinalIgnoreCase)
                && trimmed.Contains("\"Feature\"", StringComparison.OrdinalIgnoreCase))
            {
                // A Feature without geometry yields null here, and callers treat that the same as
                // unparseable input.
                return Reader.Read<NetTopologySuite.Features.Feature>(geoJson)?.Geometry;
            }

            return Reader.Read<NetTopologySuite.Geometries.Geometry>(geoJson);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException or Newtonsoft.Json.JsonException)
        {
            // Unparseable input must never take down a row: callers fall back to the
            // Haversine path (or skip the edge) on null.
            return null;
        }
    }

    // GeoJSON coordinates are (lon, lat); swap into (Latitude, Longitude).
    private static LatLon ToLatLon(NetTopologySuite.Geometries.Coordinate c)
        => new((decimal)c.Y, (decimal)c.X);

    /// <summary>
    /// Example: 180 degrees gives π and 1 degree ≈ 0.0174533 rad.
    /// </summary>
    private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
}
