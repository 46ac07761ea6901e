/*
 * Tracks an organization's test of prompt variants: its lifecycle status, its sample count and its
 * final result. Create starts the experiment as Draft. Start, Pause and Complete set Status to
 * plain strings without checking the current status. RecordSample counts samples, and
 * HasMinimumSamples compares that count with MinSampleSize.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class PromptExperiment : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    public string Name { get; set; } = string.Empty;
    public string? Hypothesis { get; set; }
    public string Status { get; set; } = "Draft"; // Draft, Running, Paused, Completed
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    public int MinSampleSize { get; set; } = 100;
    public decimal ConfidenceLevel { get; set; } = 0.95m;

    /// <summary>
    /// Held as one opaque string; nothing here parses it or checks ControlVariantId or
    /// WinningVariantId against it.
    /// </summary>
    public string Variants { get; set; } = string.Empty;
    public string? ControlVariantId { get; set; }

    public int TotalSamples { get; set; }
    public string? Results { get; set; } // JSON results summary
    public string? WinningVariantId { get; set; }
    public decimal? StatisticalSignificance { get; set; }

    public virtual ICollection<PromptTemplate> Templates { get; set; } = new List<PromptTemplate>();
    public virtual ICollection<ExperimentMetric> Metrics { get; set; } = new List<ExperimentMetric>();

    public static PromptExperiment Create(
        Guid organizationId,
        string name,
        string? hypothesis,
        string variants,
        string? controlVariantId,
        int minSampleSize = 100)
    {
        return new PromptExperiment
        {
            OrganizationId = organizationId,
            Name = name,
            Hypothesis = hypothesis,
            Variants = variants,
            ControlVariantId = controlVariantId,
            MinSampleSize = minSampleSize,
            Status = "Draft",
            StartDate = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void Start()
    {
        Status = "Running";
        // Overwrites the StartDate set by Create, so a restart after Pause also moves the start
        // time.
        StartDate = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Pause()
    {
        Status = "Paused";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// An experiment in any status can be completed, and EndDate is set here and nowhere else.
    /// </summary>
    public void Complete(string results, string winningVariantId, decimal? pValue)
    {
        Status = "Completed";
        EndDate = DateTime.UtcNow;
        Results = results;
        WinningVariantId = winningVariantId;
        StatisticalSignificance = pValue;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordSample()
    {
        TotalSamples++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Example: with the default MinSampleSize of 100, this turns true on the 100th RecordSample
    /// call.
    /// </summary>
    public bool HasMinimumSamples() => TotalSamples >= MinSampleSize;
}
