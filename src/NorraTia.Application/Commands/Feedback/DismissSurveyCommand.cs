/*
 * Records that a user closed a survey without answering, by saving a SurveyResponse built with
 * CreateDismissed. No fields are validated here, and any exception, including a failed save,
 * becomes an unsuccessful result with a generic message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Dismiss survey command
/// </summary>
public class DismissSurveyCommand : ICommand<DismissSurveyResult>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// Defaults to "nps", so a dismissal sent without a type is stored as an NPS dismissal.
    /// </summary>
    public string SurveyType { get; set; } = "nps";
    public string? TriggerContext { get; set; }
    public string? PageUrl { get; set; }
}

public class DismissSurveyResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DismissSurveyCommandHandler : ICommandHandler<DismissSurveyCommand, DismissSurveyResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DismissSurveyCommandHandler> _logger;

    public DismissSurveyCommandHandler(
        IApplicationDbContext context,
        ILogger<DismissSurveyCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<DismissSurveyResult> HandleAsync(DismissSurveyCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // No score is supplied, unlike SubmitSurveyResponseCommandHandler, which uses
            // SurveyResponse.Create with a range-checked score.
            var response = SurveyResponse.CreateDismissed(
                command.OrganizationId,
                command.UserId,
                command.SurveyType,
                command.TriggerContext,
                command.PageUrl);

            _context.SurveyResponses.Add(response);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Survey dismissed: Type={SurveyType}, User={UserId}",
                command.SurveyType, command.UserId);

            return new DismissSurveyResult
            {
                IsSuccess = true
            };
        }
        catch (Exception ex)
        {
            // The log holds the exception but not the user or survey type, and the caller sees
            // only "An error occurred".
            _logger.LogError(ex, "Error dismissing survey");
            return new DismissSurveyResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred"
            };
        }
    }
}
