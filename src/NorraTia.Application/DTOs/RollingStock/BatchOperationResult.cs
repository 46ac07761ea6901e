namespace NorraTia.Application.DTOs.RollingStock;

/// <summary>
/// Outcome of a batch operation: how many items succeeded, how many failed and why.
/// </summary>
public class BatchOperationResult
{
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public List<string> Errors { get; set; } = new();
}
