namespace NorraTia.Application.Interfaces;

/// <summary>
/// A single line in a unified diff.
/// </summary>
public class DiffLine
{
    public DiffLineType Type { get; set; }
    public string Content { get; set; } = string.Empty;
    public int LineNumber { get; set; }
}

/// <summary>
/// Performance metrics for a single prompt variant.
/// </summary>
public class VariantPerformance
{
    public string VariantId { get; set; } = string.Empty;
    public int TotalSamples { get; set; }
    public int SuccessCount { get; set; }
    /// <summary>
    /// Stored separately from SuccessCount and TotalSamples, so nothing here keeps it equal to
    /// their ratio; with zero samples it is whatever was assigned.
    /// </summary>
    public decimal SuccessRate { get; set; }
    public decimal AverageCost { get; set; }
    /// <summary>
    /// Whole number only, so any fractional part of an average is lost.
    /// </summary>
    public int AverageProcessingTime { get; set; }
    public decimal? AverageSuccessScore { get; set; }
}
