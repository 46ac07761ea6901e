/*
 * Carries everything needed to record one vision analysis attempt for a photo, successful or not,
 * and reports back either the saved log's id or an error message.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Vision;

public class SaveVisionAnalysisCommand : ICommand<SaveVisionAnalysisResult>
{
    public Guid OrganizationId { get; set; }
    public Guid PhotoId { get; set; }
    public Guid? RollingStockId { get; set; }
    public string Prompt { get; set; } = string.Empty;
    public string? Response { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Provider and Model fall back to fixed default strings when the caller leaves them unset.
    /// </summary>
    public string Provider { get; set; } = "Azure";
    public string Model { get; set; } = "gpt-4o";
    public int TokensConsumed { get; set; }
    public decimal CostInCents { get; set; }
    public int ProcessingTimeMs { get; set; }
}

public class SaveVisionAnalysisResult
{
    public bool Success { get; set; }
    public Guid? AnalysisLogId { get; set; }
    public string? ErrorMessage { get; set; }
}
