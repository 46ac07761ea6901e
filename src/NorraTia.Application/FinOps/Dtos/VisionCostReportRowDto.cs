/*
 * Holds one row of a vision batch cost report: start time, optional completion time, cent amounts
 * and success and failure counts.
 */
namespace NorraTia.Application.FinOps.Dtos;

public sealed class VisionCostReportRowDto
{
    public Guid BatchId { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public int EstimatedCostCents { get; set; }
    public int ActualCostCents { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
}
