namespace NorraTia.Application.Commands.Vision;

/// <summary>
/// Result of <see cref="ReprocessVisionFieldsCommand"/>. Carries aggregate
/// counters for the backfill run and a cost estimate.
/// </summary>
public record ReprocessVisionFieldsResult
{
    /// <summary>
    /// True when the command completed without a fatal error. Per-row Vision failures
    /// are recorded in <see cref="Failed"/> rather than failing the whole invocation.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Count of candidate rows returned across all pages.
    /// </summary>
    public int CandidatesScanned { get; init; }

    /// <summary>
    /// Count of rows processed with a Vision call.
    /// </summary>
    public int Processed { get; init; }

    /// <summary>
    /// Count of rows skipped for non-Vision reasons after candidate selection.
    /// </summary>
    public int Skipped { get; init; }

    /// <summary>
    /// Count of rows skipped because they were already backfilled with
    /// <see cref="ReprocessVisionFieldsCommand.BackfillPromptVersion"/>.
    /// </summary>
    public int SkippedAlreadyBackfilled { get; init; }

    /// <summary>
    /// Count of rows where candidate selection found no usable photos.
    /// </summary>
    public int SkippedNoPhotos { get; init; }

    /// <summary>
    /// Count of rows where the Vision call failed.
    /// </summary>
    public int Failed { get; init; }

    /// <summary>
    /// Estimated total USD cost for Vision API usage during this run.
    /// </summary>
    public decimal EstimatedCostUsd { get; init; }

    /// <summary>
    /// True when the run was executed in <c>DryRun</c> mode.
    /// </summary>
    public bool WasDryRun { get; init; }

    /// <summary>
    /// Optional error message when <see cref="Success"/> is false.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
