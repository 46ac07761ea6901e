namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Superset of <see cref="LayoutGraphDto"/> that includes operations variables,
/// used exclusively by the web editor endpoint. The base <see cref="LayoutGraphDto"/>
/// is preserved unchanged for the API controller.
/// </summary>
public sealed class LayoutGraphEditorDto
{
    public Guid LayoutId { get; init; }
    public required List<GraphNodeDto> Nodes { get; init; }
    public required List<GraphEdgeDto> Edges { get; init; }
    public required List<PowerDistrictDto> PowerDistricts { get; init; }
    public required List<PowerDistrictEdgeDto> PowerDistrictEdges { get; init; }
    /// <summary>
    /// Carries the same graph lists as LayoutGraphDto plus the operations variables; a change to
    /// either shape must be made in both.
    /// </summary>
    public required List<OperationsVariableDto> Variables { get; init; }
}
