/*
 * Carries a simulated vision cost: the photo count, the total and per-photo cents, and the
 * confidence buckets used.
 */
namespace NorraTia.Application.FinOps.Dtos;

public sealed class VisionCostSimulationResultDto
{
    public int PhotoCount { get; set; }
    public int TotalEstimatedCents { get; set; }
    public int AveragePerPhotoCents { get; set; }
    public decimal[] ConfidenceBuckets { get; set; } = Array.Empty<decimal>();
}
