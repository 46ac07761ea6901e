/*
 * Records a survey answer. The handler checks the score against the range for the survey type and
 * sanitizes an optional free-text answer. It then creates a SurveyResponse with all context
 * fields, saves it, and returns its id with the NPS and CSAT categories the entity derives. A
 * range failure returns a type-specific message, while any exception, including a failed save,
 * returns a generic one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Submit survey response command
/// </summary>
public class SubmitSurveyResponseCommand : ICommand<SubmitSurveyResponseResult>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public string SurveyType { get; set; } = "nps";
    /// <summary>
    /// Defaults to 0, which passes the NPS check but fails the CSAT and CES checks.
    /// </summary>
    public int Score { get; set; }
    public string? Verbatim { get; set; }
    public string? TriggerContext { get; set; }
    public string? PageUrl { get; set; }
    public string? FeatureUsed { get; set; }
    public int? SessionDuration { get; set; }
    public int? TimeToRespond { get; set; }
}

public class SubmitSurveyResponseResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? SurveyResponseId { get; set; }
    public string? NpsCategory { get; set; }
    public string? CsatCategory { get; set; }
}

public class SubmitSurveyResponseCommandHandler : ICommandHandler<SubmitSurveyResponseCommand, SubmitSurveyResponseResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IFeedbackSanitizer _sanitizer;
    private readonly ILogger<SubmitSurveyResponseCommandHandler> _logger;

    public SubmitSurveyResponseCommandHandler(
        IApplicationDbContext context,
        IFeedbackSanitizer sanitizer,
        ILogger<SubmitSurveyResponseCommandHandler> logger)
    {
        _context = context;
        _sanitizer = sanitizer;
        _logger = logger;
    }

    public async Task<SubmitSurveyResponseResult> HandleAsync(SubmitSurveyResponseCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Validate score based on survey type
            if (!ValidateScore(command.SurveyType, command.Score))
            {
                // The message comes from GetScoreValidationError, which must list the same types
                // and bounds as ValidateScore, since it only explains that method's rejections.
                return new SubmitSurveyResponseResult
                {
                    IsSuccess = false,
                    ErrorMessage = GetScoreValidationError(command.SurveyType)
                };
            }

            // Sanitize verbatim if provided
            var sanitizedVerbatim = !string.IsNullOrWhiteSpace(command.Verbatim)
                ? _sanitizer.SanitizeText(command.Verbatim)
                : null;

            // Create survey response
            var response = SurveyResponse.Create(
                command.OrganizationId,
                command.UserId,
                command.SurveyType,
                command.Score,
                sanitizedVerbatim,
                command.TriggerContext,
                command.PageUrl,
                command.FeatureUsed,
                command.SessionDuration,
                command.TimeToRespond);

            // The verbatim stored here is null when the answer was null or whitespace-only, and
            // sanitized text otherwise. SurveyType is stored exactly as sent, not lowercased.
            _context.SurveyResponses.Add(response);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Survey response submitted: Type={SurveyType}, Score={Score}, User={UserId}",
                command.SurveyType, command.Score, command.UserId);

            // Both categories are requested whatever the survey type; what each returns for the
            // other type is decided by SurveyResponse.
            return new SubmitSurveyResponseResult
            {
                IsSuccess = true,
                SurveyResponseId = response.Id,
                NpsCategory = response.GetNpsCategory(),
                CsatCategory = response.GetCsatCategory()
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error submitting survey response");
            return new SubmitSurveyResponseResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while submitting your response"
            };
        }
    }

    /// <summary>
    /// Matching is case-insensitive through ToLower, bounds are inclusive, and unknown types accept
    /// any score. For example, ("CSAT", 0) fails and ("NPS", 10) passes. A null survey type makes
    /// ToLower throw, and the caller's catch turns that into the generic error.
    /// </summary>
    private static bool ValidateScore(string surveyType, int score)
    {
        return surveyType.ToLower() switch
        {
            "nps" => score >= 0 && score <= 10,
            "csat" => score >= 1 && score <= 5,
            "ces" => score >= 1 && score <= 7,
            _ => true
        };
    }

    /// <summary>
    /// Uses the same ToLower matching as ValidateScore, so a rejected type in any casing gets its
    /// own range message, such as "CSAT score must be between 1 and 5" for "Csat".
    /// </summary>
    private static string GetScoreValidationError(string surveyType)
    {
        return surveyType.ToLower() switch
        {
            "nps" => "NPS score must be between 0 and 10",
            "csat" => "CSAT score must be between 1 and 5",
            "ces" => "CES score must be between 1 and 7",
            _ => "Invalid score"
        };
    }
}
