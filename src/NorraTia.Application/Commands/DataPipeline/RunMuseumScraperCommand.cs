using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.DataPipeline;

/// <summary>
/// Carries the options for one museum data collection run; the results come back in
/// RunMuseumScraperResult.
/// </summary>
public class RunMuseumScraperCommand : ICommand<RunMuseumScraperResult>
{
    /// <summary>
    /// Maximum number of museums to scrape. Null means all active museums.
    /// </summary>
    public int? MaxMuseums { get; set; }

    /// <summary>
    /// Maximum concurrent scrapes.
    /// </summary>
    public int MaxConcurrent { get; set; } = 3;

    /// <summary>
    /// Scrape priority filter.
    /// </summary>
    public string? Priority { get; set; }

    /// <summary>
    /// Run type: Scheduled, Manual, Quarterly.
    /// </summary>
    public string RunType { get; set; } = "Scheduled";

    /// <summary>
    /// Progress job name for progress reporter.
    /// </summary>
    public string? ProgressJobName { get; set; }
}

/// <summary>
/// Result of a museum scraper run.
/// </summary>
public class RunMuseumScraperResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Identifies the run so its counts and ResultsJson can be linked to it.
    /// </summary>
    public Guid PipelineRunId { get; set; }
    public int TotalMuseums { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public int TotalEquipment { get; set; }
    public int PersistedCount { get; set; }
    public double DurationSeconds { get; set; }
    public string? ResultsJson { get; set; }
}
