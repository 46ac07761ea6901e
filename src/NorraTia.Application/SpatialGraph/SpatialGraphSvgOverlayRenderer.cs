/*
 * Builds an SVG overlay string from a spatial graph document and an optional list of validation
 * issues. RenderSvg first projects each symbol and node embedding to a point, keyed by id without
 * regard to case. It then sizes the viewBox from the spread of those points. Edges are drawn
 * first, then symbol squares, then node circles, so later shapes paint over lines. Any item
 * without a resolved point is skipped. Issues are grouped by subject id; they add an "issue" CSS
 * class to matching shapes and a code label beside them.
 */
using System.Text;

namespace NorraTia.Application.SpatialGraph;

public sealed class SpatialGraphSvgOverlayRenderer : ISpatialGraphOverlayRenderer
{
    public string RenderSvg(SpatialGraphDocument document, IReadOnlyList<SpatialGraphValidationIssue>? issues = null)
    {
        Dictionary<string, OverlayPoint> points = BuildPointIndex(document);
        OverlayBounds bounds = CalculateBounds(points.Values);
        // A null issue list counts as empty. Issues with a blank subject id are dropped, and
        // grouping ignores case so the keys match the point index.
        Dictionary<string, List<SpatialGraphValidationIssue>> issueBySubject = (issues ?? Array.Empty<SpatialGraphValidationIssue>())
            .Where(i => !string.IsNullOrWhiteSpace(i.SubjectId))
            .GroupBy(i => i.SubjectId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        StringBuilder sb = new();
        // Adds a 40-unit margin on each side: points spanning x 0..160 give MinX 0 and Width 160,
        // so the viewBox starts at -40 with width 240. Invariant formatting keeps a dot as the
        // decimal separator in any culture, and "0.##" rounds to two places.
        sb.AppendLine(FormattableString.Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{bounds.MinX - 40:0.##} {bounds.MinY - 40:0.##} {bounds.Width + 80:0.##} {bounds.Height + 80:0.##}\" role=\"img\">"));
        sb.AppendLine("<style>");
        sb.AppendLine(".space{fill:none;stroke:#ccd3df;stroke-width:1}.edge{stroke:#41556f;stroke-width:3;fill:none}.node{fill:#f8fafc;stroke:#1f3a5f;stroke-width:2}.symbol{fill:#fff7d6;stroke:#7a5d00;stroke-width:2}.issue{stroke:#c1121f;stroke-width:4}.label{font:12px sans-serif;fill:#102033}.port{font:10px sans-serif;fill:#43617e}.issue-label{font:11px sans-serif;fill:#c1121f}</style>");

        foreach (SpatialSemanticEdge edge in document.Edges)
        {
            // Endpoints are looked up in the shared index, so an edge can join symbols as well as
            // nodes. If either end has no point, the line and both port labels are omitted.
            if (!points.TryGetValue(edge.Source.NodeId, out OverlayPoint from) || !points.TryGetValue(edge.Target.NodeId, out OverlayPoint to))
            {
                continue;
            }

            string issueClass = issueBySubject.ContainsKey(edge.Id) ? " issue" : string.Empty;
            sb.AppendLine(FormattableString.Invariant($"<line id=\"{Escape(edge.Id)}\" class=\"edge{issueClass}\" x1=\"{from.X:0.##}\" y1=\"{from.Y:0.##}\" x2=\"{to.X:0.##}\" y2=\"{to.Y:0.##}\" />"));
            // Port labels sit at the midpoint, the source 6 units above and the target 8 below; a
            // missing name shows as "?".
            DrawText(sb, (from.X + to.X) / 2, (from.Y + to.Y) / 2 - 6, edge.Source.PortName ?? "?", "port");
            DrawText(sb, (from.X + to.X) / 2, (from.Y + to.Y) / 2 + 8, edge.Target.PortName ?? "?", "port");
        }

        foreach (SpatialGraphSymbol symbol in document.Symbols)
        {
            if (!points.TryGetValue(symbol.Id, out OverlayPoint p))
            {
                continue;
            }

            string issueClass = issueBySubject.ContainsKey(symbol.Id) ? " issue" : string.Empty;
            sb.AppendLine(FormattableString.Invariant($"<rect id=\"{Escape(symbol.Id)}\" class=\"symbol{issueClass}\" x=\"{p.X - 14:0.##}\" y=\"{p.Y - 14:0.##}\" width=\"28\" height=\"28\" rx=\"4\" />"));
            DrawText(sb, p.X + 18, p.Y - 2, symbol.Kind, "label");
            // A symbol with no ports joins to an empty string, which DrawText skips.
            DrawText(sb, p.X + 18, p.Y + 12, string.Join(",", symbol.Ports.Select(port => port.Name)), "port");
        }

        foreach (SpatialSemanticNode node in document.Nodes)
        {
            if (!points.TryGetValue(node.Id, out OverlayPoint p))
            {
                continue;
            }

            string issueClass = issueBySubject.ContainsKey(node.Id) ? " issue" : string.Empty;
            sb.AppendLine(FormattableString.Invariant($"<circle id=\"{Escape(node.Id)}\" class=\"node{issueClass}\" cx=\"{p.X:0.##}\" cy=\"{p.Y:0.##}\" r=\"10\" />"));
            DrawText(sb, p.X + 14, p.Y - 2, node.Name, "label");
            DrawText(sb, p.X + 14, p.Y + 12, node.Kind, "port");
        }

        foreach (SpatialGraphValidationIssue issue in issueBySubject.Values.SelectMany(i => i))
        {
            // An issue whose subject has no projected point gets no label.
            if (issue.SubjectId is not null && points.TryGetValue(issue.SubjectId, out OverlayPoint p))
            {
                DrawText(sb, p.X + 18, p.Y + 28, issue.Code, "issue-label");
            }
        }

        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Symbols are indexed before nodes, so a node whose id matches a symbol's (ignoring case)
    /// replaces the symbol's point.
    /// </summary>
    private static Dictionary<string, OverlayPoint> BuildPointIndex(SpatialGraphDocument document)
    {
        // Throws if two coordinate spaces share an id ignoring case.
        Dictionary<string, SpatialCoordinateSpace> spaces = document.CoordinateSpaces.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, OverlayPoint> points = new(StringComparer.OrdinalIgnoreCase);
        foreach (SpatialGraphSymbol symbol in document.Symbols)
        {
            if (TryProject(symbol.Embedding, spaces, out OverlayPoint point))
            {
                points[symbol.Id] = point;
            }
        }

        foreach (SpatialSemanticNode node in document.Nodes)
        {
            if (TryProject(node.Embedding, spaces, out OverlayPoint point))
            {
                points[node.Id] = point;
            }
        }

        return points;
    }

    private static bool TryProject(SpatialEmbedding? embedding, IReadOnlyDictionary<string, SpatialCoordinateSpace> spaces, out OverlayPoint point)
    {
        point = default;
        if (embedding is null)
        {
            return false;
        }

        // Cell-grid embeddings map to the cell centre relative to the space origin: Col 2, OriginX
        // 0 and cell size 80 give x = 2.5 × 80 = 200. If grid data or the space is missing,
        // explicit X/Y are tried next.
        if (embedding.Kind == SpatialCoordinateSpaceKind.CellGrid
            && embedding.Col is not null
            && embedding.Row is not null
            && spaces.TryGetValue(embedding.SpaceId, out SpatialCoordinateSpace? space))
        {
            int cellSize = space.CellSize ?? 80;
            point = new OverlayPoint((embedding.Col.Value - space.OriginX + 0.5) * cellSize, (embedding.Row.Value - space.OriginY + 0.5) * cellSize);
            return true;
        }

        if (embedding.X is not null && embedding.Y is not null)
        {
            point = new OverlayPoint(embedding.X.Value, embedding.Y.Value);
            return true;
        }

        // Without usable coordinates the item stays out of the index, so its shape and any edges
        // touching it are not drawn.
        return false;
    }

    private static OverlayBounds CalculateBounds(IEnumerable<OverlayPoint> points)
    {
        List<OverlayPoint> materialized = points.ToList();
        if (materialized.Count == 0)
        {
            // With no points at all, a fixed 800×600 area at the origin is used.
            return new OverlayBounds(0, 0, 800, 600);
        }

        double minX = materialized.Min(p => p.X);
        double minY = materialized.Min(p => p.Y);
        double maxX = materialized.Max(p => p.X);
        double maxY = materialized.Max(p => p.Y);
        // Width and height are clamped to at least 1, so a single point or a straight row of
        // points still yields a positive viewBox.
        return new OverlayBounds(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
    }

    private static void DrawText(StringBuilder sb, double x, double y, string text, string cssClass)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        sb.AppendLine(FormattableString.Invariant($"<text class=\"{cssClass}\" x=\"{x:0.##}\" y=\"{y:0.##}\">{Escape(text)}</text>"));
    }

    /// <summary>
    /// HtmlEncode escapes &lt;, &gt;, &amp; and quotes, so ids and labels are safe in both
    /// attributes and text.
    /// </summary>
    private static string Escape(string value) => System.Net.WebUtility.HtmlEncode(value);

    private readonly record struct OverlayPoint(double X, double Y);

    private readonly record struct OverlayBounds(double MinX, double MinY, double Width, double Height);
}
