/*
 * Records one measured run of a prompt experiment variant in a session: success flag, processing
 * time, tokens used, cost, and an optional link to a vision analysis log. Create fills these
 * figures and stamps RecordedAt, CreatedAt and UpdatedAt with the current UTC time.
 * SetSuccessScore and AddCustomMetrics then attach the optional quality data.
 */
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a single metric data point for experiment analysis
/// </summary>
public class ExperimentMetric : BaseEntity
{
    public Guid ExperimentId { get; set; }
    public virtual PromptExperiment Experiment { get; set; } = null!;
    public string VariantId { get; set; } = string.Empty; // 'control' or variant ID
    public string SessionId { get; set; } = string.Empty;
    public Guid? VisionAnalysisLogId { get; set; }
    public virtual VisionAnalysisLog? VisionAnalysisLog { get; set; }
    
    // Core metrics
    public bool IsSuccess { get; set; }
    public int ProcessingTime { get; set; } // milliseconds
    public int TokensUsed { get; set; }
    public decimal Cost { get; set; }
    
    // Quality metrics
    public decimal? SuccessScore { get; set; } // 0-100 score for success rate
    public string? CustomMetrics { get; set; } // JSON for additional metrics
    public DateTime RecordedAt { get; set; }
    
    /// <summary>
    /// Arguments are stored as given, with no range or emptiness checks. SuccessScore and
    /// CustomMetrics start as null.
    /// </summary>
    public static ExperimentMetric Create(
        Guid experimentId,
        string variantId,
        string sessionId,
        bool isSuccess,
        int processingTime,
        int tokensUsed,
        decimal cost,
        Guid? visionAnalysisLogId = null)
    {
        return new ExperimentMetric
        {
            ExperimentId = experimentId,
            VariantId = variantId,
            SessionId = sessionId,
            IsSuccess = isSuccess,
            ProcessingTime = processingTime,
            TokensUsed = tokensUsed,
            Cost = cost,
            VisionAnalysisLogId = visionAnalysisLogId,
            RecordedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
    
    public void SetSuccessScore(decimal score)
    {
        // The bounds are inclusive: 0 and 100 are accepted, while -1 or 100.5 throw and leave the
        // previous score unchanged.
        if (score < 0 || score > 100)
            throw new ArgumentOutOfRangeException(nameof(score), "Success score must be between 0 and 100");
            
        SuccessScore = score;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void AddCustomMetrics(string metricsJson)
    {
        // The string replaces any earlier value and is not parsed here, so its JSON form is not
        // checked by this method.
        CustomMetrics = metricsJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
