/*
 * Decides whether a user should be shown a survey of a given type, based on their latest
 * non-deleted response of that type and a per-type cooldown. The type is lowercased, the cooldown
 * is looked up in SurveyCooldowns, and the newest response date is compared with it. Every
 * outcome, including errors, is returned as a result object instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Handler for checking if a user is eligible to receive a survey
/// </summary>
public class CheckSurveyEligibilityQueryHandler : IQueryHandler<CheckSurveyEligibilityQuery, CheckSurveyEligibilityResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CheckSurveyEligibilityQueryHandler> _logger;

    public CheckSurveyEligibilityQueryHandler(
        IApplicationDbContext context,
        ILogger<CheckSurveyEligibilityQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CheckSurveyEligibilityResult> HandleAsync(
        CheckSurveyEligibilityQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            // Lowercasing serves both the dictionary lookup and the database match, so stored
            // SurveyType values must also be lowercase to be found.
            var surveyType = query.SurveyType.ToLower();
            // Any type not in the table, including a differently spelled one, gets a 14-day
            // cooldown.
            var cooldownDays = SurveyCooldowns.GetValueOrDefault(surveyType, 14);

            // Find the most recent survey response from this user for this type
            var lastResponse = await _context.SurveyResponses
                .AsNoTracking()
                .Where(r => r.UserId == query.UserId
                    && r.SurveyType == surveyType
                    && r.DeletedAt == null)
                .OrderByDescending(r => r.CreatedAt)
                .Select(r => new { r.CreatedAt, r.WasDismissed })
                .FirstOrDefaultAsync(cancellationToken);

            // Dismissed responses count too, so a dismissal starts the same cooldown as an answer.
            if (lastResponse == null)
            {
                // No previous surveys - user is eligible
                return new CheckSurveyEligibilityResult
                {
                    IsSuccess = true,
                    ShouldShowSurvey = true
                };
            }

            // Calculate days since last response
            var daysSinceLastResponse = (DateTime.UtcNow - lastResponse.CreatedAt).Days;
            // TimeSpan.Days keeps only whole days. A response 10 days and 23 hours ago counts as
            // 10, so for "csat" (30 days) the user stays ineligible with DaysUntilEligible = 20.
            var nextEligibleDate = lastResponse.CreatedAt.AddDays(cooldownDays);

            if (daysSinceLastResponse >= cooldownDays)
            {
                // Cooldown has passed - user is eligible
                return new CheckSurveyEligibilityResult
                {
                    IsSuccess = true,
                    ShouldShowSurvey = true
                };
            }

            // Still in cooldown period
            var reason = lastResponse.WasDismissed
                ? $"User dismissed a recent survey"
                : $"User responded to a recent survey";

            return new CheckSurveyEligibilityResult
            {
                IsSuccess = true,
                ShouldShowSurvey = false,
                Reason = reason,
                NextEligibleDate = nextEligibleDate,
                DaysUntilEligible = cooldownDays - daysSinceLastResponse
            };
        }
        catch (Exception ex)
        {
            // All failures are swallowed here, and ShouldShowSurvey is false so callers do not
            // show a survey after an error.
            _logger.LogError(ex, "Error checking survey eligibility");
            return new CheckSurveyEligibilityResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while checking survey eligibility",
                ShouldShowSurvey = false
            };
        }
    }

    /// <summary>
    /// Cooldown length in days per survey type. Keys are lowercase and the default comparer is
    /// case-sensitive, which is why HandleAsync lowercases the type first.
    /// </summary>
    private static readonly Dictionary<string, int> SurveyCooldowns = new()
    {
        ["nps"] = 90,
        ["csat"] = 30,
        ["ces"] = 7,
        ["custom"] = 14
    };
}
