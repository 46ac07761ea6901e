using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Vision;

/// <summary>
/// Command to walk historical <c>RollingStock</c> rows that are missing
/// one or more Vision-extracted fields, select a representative photo per row,
/// and run Vision extraction to fill the empty columns.
///
/// Tenant scoping: when populated, restricts to a single organization.
/// When null, processes all organizations.
///
/// Safety bounds:
/// <list type="bullet">
/// <item><description><see cref="MaxRecords"/>: hard cap on rows processed this invocation. Default null = no cap.</description></item>
/// <item><description><see cref="BatchSize"/>: rows per query page. Default 50.</description></item>
/// <item><description><see cref="ThrottleDelay"/>: inter-Vision-call pacing. Default 250ms.</description></item>
/// </list>
/// </summary>
public record ReprocessVisionFieldsCommand : ICommand<ReprocessVisionFieldsResult>
{
    /// <summary>
    /// Prompt-version stamp used to tag Vision analysis log rows produced by the backfill.
    /// </summary>
    public const string BackfillPromptVersion = "reprocess-backfill-v1";

    /// <summary>
    /// Tenant scope. When null, processes globally.
    /// </summary>
    public Guid? OrganizationId { get; init; }

    /// <summary>
    /// Query page size. Not a Vision-call cap — see <see cref="MaxRecords"/>.
    /// Default 50.
    /// </summary>
    public int BatchSize { get; init; } = 50;

    /// <summary>
    /// Hard cap on rows processed this command invocation.
    /// Default null (no cap).
    /// </summary>
    public int? MaxRecords { get; init; }

    /// <summary>
    /// When true, candidates are selected but no Vision call and no DB write are made.
    /// Default false.
    /// </summary>
    public bool DryRun { get; init; } = false;

    /// <summary>
    /// Inter-call pacing for Vision API rate-limit safety. Default 250ms.
    /// </summary>
    public TimeSpan ThrottleDelay { get; init; } = TimeSpan.FromMilliseconds(250);
}
