namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// Renders a parsed spatial graph document into a reviewable overlay artifact.
/// </summary>
public interface ISpatialGraphOverlayRenderer
{
    /// <summary>
    /// When issues are passed in, they are drawn onto the overlay; null draws the graph alone.
    /// </summary>
    string RenderSvg(
        SpatialGraphDocument document,
        IReadOnlyList<SpatialGraphValidationIssue>? issues = null);
}
