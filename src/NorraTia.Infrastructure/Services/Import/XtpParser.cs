/*
 * Converts text made of TURNOUT ... END blocks into TrackLibraryPiece objects for one manufacturer
 * and product line. Parse cuts the input into blocks, and ParseTurnoutBlock reads each block's
 * header and its E, S and C records into small value records while counting P records. From those
 * counts and the description it picks a piece type, then derives lengths, radius, angle and frog
 * number. Inch coordinates are converted to millimetres both for these values and for the geometry
 * JSON stored on the piece.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Services.Import;

public static class XtpParser
{
    /// <summary>
    /// Multiplier applied to every inch value from the records, so a 2-inch offset becomes 50.8 mm.
    /// </summary>
    private const double InchesToMm = 25.4;

    public static List<TrackLibraryPiece> Parse(string xtpContent, string manufacturer, string productLine)
    {
        if (string.IsNullOrWhiteSpace(xtpContent))
            return new List<TrackLibraryPiece>();

        var results = new List<TrackLibraryPiece>();
        // Splitting on '\n' alone leaves any '\r' at line ends, which the later Trim calls remove.
        var lines = xtpContent.Split('\n');
        int i = 0;

        while (i < lines.Length)
        {
            var trimmed = lines[i].Trim();
            // Lines outside a TURNOUT block are skipped one at a time. The trailing space in the
            // prefix means a bare "TURNOUT" line does not start a block.
            if (trimmed.StartsWith("TURNOUT ", StringComparison.OrdinalIgnoreCase))
            {
                var block = new List<string> { trimmed };
                i++;
                // Gathers lines up to and including END. If END is missing, the block runs to the
                // end of the input and the outer loop stops.
                while (i < lines.Length)
                {
                    var t = lines[i].Trim();
                    block.Add(t);
                    if (t.Equals("END", StringComparison.OrdinalIgnoreCase))
                    {
                        i++;
                        break;
                    }
                    i++;
                }
                // Blocks whose header cannot be parsed return null and are dropped without a
                // trace, so the result can be shorter than the number of TURNOUT lines.
                var piece = ParseTurnoutBlock(block, manufacturer, productLine);
                if (piece != null)
                    results.Add(piece);
            }
            else
            {
                i++;
            }
        }

        return results;
    }

    private static TrackLibraryPiece? ParseTurnoutBlock(List<string> blockLines, string manufacturer, string productLine)
    {
        if (blockLines.Count < 1)
            return null;

        var headerLine = blockLines[0];
        // The header must yield a scale and a quoted, tab-separated description, or the whole
        // block is rejected.
        if (!TryParseHeader(headerLine, out var scale, out var description, out var partNumber))
            return null;

        var endpoints = new List<XtpEndpoint>();
        var segments = new List<XtpSegment>();
        var curves = new List<XtpCurve>();
        int pathCount = 0;

        for (int i = 1; i < blockLines.Count; i++)
        {
            var line = blockLines[i].Trim();
            if (string.IsNullOrEmpty(line) || line.Equals("END", StringComparison.OrdinalIgnoreCase))
                continue;

            // The first token picks the record kind. Records with unknown kinds or too few fields
            // are ignored.
            var parts = SplitRecord(line);
            if (parts.Length == 0)
                continue;

            switch (parts[0].ToUpperInvariant())
            {
                case "E":
                    // Fields 1 and 2 are the X and Y in inches. Field 3, the angle, is optional
                    // and defaults to 0.
                    if (parts.Length >= 3)
                        endpoints.Add(new XtpEndpoint(ParseDouble(parts[1]), ParseDouble(parts[2]), parts.Length >= 4 ? ParseDouble(parts[3]) : 0));
                    break;
                case "S":
                    // Fields 1 and 2 are skipped, and fields 3 to 6 are read as the two end
                    // coordinates.
                    if (parts.Length >= 7)
                        segments.Add(new XtpSegment(ParseDouble(parts[3]), ParseDouble(parts[4]), ParseDouble(parts[5]), ParseDouble(parts[6])));
                    break;
                case "C":
                    // Fields 3 to 7 are read as radius, centre X, centre Y, start angle and sweep
                    // angle.
                    if (parts.Length >= 8)
                        curves.Add(new XtpCurve(ParseDouble(parts[3]), ParseDouble(parts[4]), ParseDouble(parts[5]), ParseDouble(parts[6]), ParseDouble(parts[7])));
                    break;
                case "P":
                    // Only the count of path records is used, as one input to turnout detection.
                    pathCount++;
                    break;
            }
        }

        int endpointCount = endpoints.Count;
        var descLower = description.ToLowerInvariant();
        var pieceType = DeterminePieceType(endpointCount, pathCount, descLower, curves);

        decimal? geometryLengthM = null;
        // Straight-line distance between the first and last endpoint, converted to millimetres.
        // For endpoints (0,0) and (3,4) this is 5 inches, or 127 mm.
        if (endpoints.Count >= 2)
        {
            var a = endpoints[0];
            var b = endpoints[endpoints.Count - 1];
            var distInches = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
            geometryLengthM = (decimal)(distInches * InchesToMm);
        }

        decimal? arcRadiusInches = null;
        decimal? arcAngleDeg = null;
        decimal? straightEquivalentInches = null;

        // Only the first curve is used. Its absolute radius, already in millimetres, goes to the
        // arc radius for curves and to the straight equivalent for turnouts.
        if (curves.Count > 0)
        {
            var c = curves[0];
            var radiusMm = (decimal)(Math.Abs(c.Radius) * InchesToMm);
            if (pieceType == "Curve")
            {
                arcRadiusInches = radiusMm;
                arcAngleDeg = (decimal)Math.Abs(c.SweepAngle);
            }
            else if (pieceType == "TurnoutLeft" || pieceType == "TurnoutRight" || pieceType == "TurnoutWye")
            {
                straightEquivalentInches = radiusMm;
            }
        }

        decimal? frogNumber = null;
        // The frog number is the cotangent of the first curve's sweep. A 45° sweep gives
        // 1/tan(0.7854) = 1.0, and smaller sweeps give larger numbers.
        if ((pieceType == "TurnoutLeft" || pieceType == "TurnoutRight" || pieceType == "TurnoutWye") && curves.Count > 0)
        {
            var sweepDeg = Math.Abs(curves[0].SweepAngle);
            if (sweepDeg > 0)
            {
                var sweepRad = sweepDeg * Math.PI / 180.0;
                if (sweepRad > 0)
                    frogNumber = (decimal)(1.0 / Math.Tan(sweepRad));
            }
        }

        var code = BuildCode(manufacturer, productLine, partNumber);
        var name = $"{manufacturer} {description}";

        var geometryJson = BuildGeometryJson(endpoints, segments, curves);

        // Create must run before the two setters, which then fill in the derived geometry and the
        // JSON.
        var piece = TrackLibraryPiece.Create(manufacturer, productLine, scale, partNumber, code, name, pieceType, endpointCount);
        piece.SetGeometry(geometryLengthM, arcRadiusInches, arcAngleDeg, frogNumber, straightEquivalentInches);
        piece.SetGeometryJson(geometryJson);

        return piece;
    }

    private static bool TryParseHeader(string header, out string scale, out string description, out string partNumber)
    {
        scale = string.Empty;
        description = string.Empty;
        partNumber = string.Empty;

        // Format: TURNOUT <scale> "<company>\t<description>\t<partNumber>"
        const string prefix = "TURNOUT";
        // Safe because Parse only passes lines that begin with "TURNOUT ".
        var rest = header.Substring(prefix.Length).TrimStart();
        if (string.IsNullOrEmpty(rest))
            return false;

        var spaceIdx = rest.IndexOf(' ');
        if (spaceIdx < 0)
            return false;

        scale = rest.Substring(0, spaceIdx).Trim();
        var quoted = rest.Substring(spaceIdx + 1).Trim();
        if (!quoted.StartsWith('"'))
            return false;

        // LastIndexOf finds the closing quote, so quotes inside the text stay in the inner string.
        // A header whose only quote is the opening one is rejected.
        var closeQuote = quoted.LastIndexOf('"');
        if (closeQuote <= 0)
            return false;

        var inner = quoted.Substring(1, closeQuote - 1);
        // Example: TURNOUT HO "Co\tWye 4\t123" gives scale HO, description "Wye 4" and part number
        // "123". The company field is read but not kept.
        var innerParts = inner.Split('\t');
        if (innerParts.Length < 2)
            return false;

        // innerParts[0] = company, [1] = description, [2] = partNumber (optional)
        description = innerParts.Length >= 2 ? innerParts[1].Trim() : string.Empty;
        partNumber = innerParts.Length >= 3 ? innerParts[2].Trim() : string.Empty;

        return true;
    }

    /// <summary>
    /// Checks run in a fixed order, so keywords earlier in the list win. With 3 endpoints but fewer
    /// than 2 paths, and likewise with 0 or 5 or more endpoints, control drops to the
    /// transfer-table, turntable and Crossing checks at the end.
    /// </summary>
    private static string DeterminePieceType(int endpointCount, int pathCount, string descLower, List<XtpCurve> curves)
    {
        if (endpointCount == 1) return "Bumper";
        if (endpointCount == 2)
        {
            // A two-endpoint piece counts as a curve if it has any C record or a curve-like word
            // in its description.
            bool isCurve = curves.Count > 0 || descLower.Contains("curve") || descLower.Contains("radius") || descLower.Contains("deg") || descLower.Contains("°");
            return isCurve ? "Curve" : "Straight";
        }
        if (endpointCount == 3 && pathCount >= 2)
        {
            if (descLower.Contains("wye")) return "TurnoutWye";
            if (descLower.Contains("left")) return "TurnoutLeft";
            if (descLower.Contains("right")) return "TurnoutRight";
            // Default for 3-ep multi-path: one straight + one divergent
            return "TurnoutRight";
        }
        if (endpointCount == 4)
        {
            // "double" is checked together with "slip" before "slip" alone, or every double slip
            // would be classed as a single slip.
            if (descLower.Contains("slip") && descLower.Contains("double")) return "DoubleSlip";
            if (descLower.Contains("slip")) return "SingleSlip";
            if (descLower.Contains("crossover")) return "Crossover";
            return "Crossing";
        }
        if (descLower.Contains("transfer")) return "TransferTable";
        if (descLower.Contains("turntable")) return "Turntable";
        return "Crossing";
    }

    private static string BuildCode(string manufacturer, string productLine, string partNumber)
    {
        // Lowercases the text and replaces each character that is not a letter or digit with '-',
        // then trims dashes from the ends only. Inner runs such as "--" are kept.
        static string Slug(string s)
        {
            var chars = s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
            return new string(chars).Trim('-');
        }

        var mfg = Slug(manufacturer);
        var pl = Slug(productLine);
        var pn = Slug(partNumber);

        var sb = new System.Text.StringBuilder();
        sb.Append(mfg);
        // Empty parts add no separator, so manufacturer "X Y" with part number "12/3" and no
        // product line gives "x-y-12-3".
        if (!string.IsNullOrEmpty(pl)) { sb.Append('-'); sb.Append(pl); }
        if (!string.IsNullOrEmpty(pn)) { sb.Append('-'); sb.Append(pn); }
        return sb.ToString();
    }

    private static string BuildGeometryJson(List<XtpEndpoint> endpoints, List<XtpSegment> segments, List<XtpCurve> curves)
    {
        // The stream and writer are disposed only after the Flush and ToArray below have read the
        // finished bytes.
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);

        writer.WriteStartObject();

        writer.WriteStartArray("endpoints");
        foreach (var ep in endpoints)
        {
            writer.WriteStartObject();
            writer.WriteNumber("x", Math.Round(ep.X * InchesToMm, 4));
            writer.WriteNumber("y", Math.Round(ep.Y * InchesToMm, 4));
            writer.WriteNumber("angleDeg", Math.Round(ep.AngleDeg, 4));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteStartArray("straights");
        foreach (var seg in segments)
        {
            writer.WriteStartObject();
            writer.WriteNumber("x1", Math.Round(seg.X1 * InchesToMm, 4));
            writer.WriteNumber("y1", Math.Round(seg.Y1 * InchesToMm, 4));
            writer.WriteNumber("x2", Math.Round(seg.X2 * InchesToMm, 4));
            writer.WriteNumber("y2", Math.Round(seg.Y2 * InchesToMm, 4));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteStartArray("curves");
        foreach (var c in curves)
        {
            writer.WriteStartObject();
            // Coordinates and radius are converted to millimetres and rounded to 4 decimals.
            // Angles stay in degrees and are only rounded.
            writer.WriteNumber("radiusMm", Math.Round(Math.Abs(c.Radius) * InchesToMm, 4));
            writer.WriteNumber("cx", Math.Round(c.CenterX * InchesToMm, 4));
            writer.WriteNumber("cy", Math.Round(c.CenterY * InchesToMm, 4));
            writer.WriteNumber("startAngleDeg", Math.Round(c.StartAngle, 4));
            writer.WriteNumber("sweepAngleDeg", Math.Round(c.SweepAngle, 4));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
        // Without Flush, buffered output might not reach the stream before ToArray reads it.
        writer.Flush();

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static string[] SplitRecord(string line)
    {
        // Split on whitespace but respect quoted strings
        var parts = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuote = false;

        // Quote characters switch quoted mode and are kept in the token. Runs of spaces or tabs
        // outside quotes yield no empty tokens.
        foreach (char ch in line)
        {
            if (ch == '"')
            {
                inQuote = !inQuote;
                sb.Append(ch);
                continue;
            }
            if ((ch == ' ' || ch == '\t') && !inQuote)
            {
                if (sb.Length > 0) { parts.Add(sb.ToString()); sb.Clear(); }
                continue;
            }
            sb.Append(ch);
        }

        if (sb.Length > 0)
            parts.Add(sb.ToString());

        return parts.ToArray();
    }

    private static double ParseDouble(string s)
    {
        // Any text that fails to parse silently becomes 0, because TryParse sets the out value to
        // 0 on failure.
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v);
        return v;
    }

    /// <summary>
    /// Raw inch and degree values read from the E, S and C records, kept only for the length of one
    /// block.
    /// </summary>
    private readonly record struct XtpEndpoint(double X, double Y, double AngleDeg);
    private readonly record struct XtpSegment(double X1, double Y1, double X2, double Y2);
    private readonly record struct XtpCurve(double Radius, double CenterX, double CenterY, double StartAngle, double SweepAngle);
}
