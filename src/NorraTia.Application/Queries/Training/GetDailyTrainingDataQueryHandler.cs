/*
 * Builds the signed-in user's daily training summary. It covers the learning streak and next
 * milestone, figures estimated from today's XP, the most recently opened in-progress module, and
 * up to three recommended next modules. HandleAsync returns an empty DTO when there is no user id.
 * Otherwise it runs its queries one after another through the shared context and fills a single
 * result object. If any of them throws, the error is logged and the partly filled result is
 * returned instead of the exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Handler for GetDailyTrainingDataQuery - loads daily goals and progress
/// </summary>
public class GetDailyTrainingDataQueryHandler : IQueryHandler<GetDailyTrainingDataQuery, DailyTrainingDataDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetDailyTrainingDataQueryHandler> _logger;

    /// <summary>
    /// This rate both turns today's XP into estimated minutes and sets each recommended module's XP
    /// reward, so changing it shifts both figures.
    /// </summary>
    private const int XpPerMinute = 5;
    /// <summary>
    /// This flat amount is added to each recommendation's duration bonus: a 10-minute module is
    /// worth 50 + 10 * 5 = 100 XP.
    /// </summary>
    private const int BaseModuleXp = 50;

    public GetDailyTrainingDataQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetDailyTrainingDataQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<DailyTrainingDataDto> HandleAsync(GetDailyTrainingDataQuery query, CancellationToken cancellationToken = default)
    {
        var userId = _currentUserService.UserId;
        var result = new DailyTrainingDataDto();

        // An empty id means no authenticated user, so the caller gets a default DTO and no
        // exception.
        if (userId == Guid.Empty)
        {
            _logger.LogWarning("GetDailyTrainingData: User not authenticated");
            return result;
        }

        try
        {
            // The day starts at UTC midnight, so today's XP and the active-today flag follow UTC
            // day boundaries.
            var today = DateTime.UtcNow.Date;

            // Get learning streak
            var streak = await _context.LearningStreaks
                .FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

            if (streak != null)
            {
                result.CurrentStreak = streak.CurrentStreak;
                // A null LastActivityDate compares as not equal, so the flag is false.
                result.IsActiveToday = streak.LastActivityDate?.Date == today;
                // Next milestone: 7-day increments
                result.NextMilestone = (streak.CurrentStreak / 7 + 1) * 7;
                // The next milestone is the next multiple of 7 strictly above the streak. A streak
                // of 10 gives 14 with 4 days to go, a streak of 7 gives 14 with 7 days to go, and
                // a streak of 0 gives 7.
                result.DaysToMilestone = result.NextMilestone - streak.CurrentStreak;
            }

            // Get today's XP and activity
            var todayXpLogs = await _context.TrainingXpLogs
                .Where(l => l.UserId == userId && l.AwardedAt >= today)
                .ToListAsync(cancellationToken);

            // The XP total covers every log awarded since UTC midnight, of any activity type.
            result.TodayXp = todayXpLogs.Sum(l => l.XpAwarded);
            result.ModulesCompletedToday = todayXpLogs.Count(l => l.ActivityType == "ModuleCompletion");
            
            // Calculate minutes from XP (rough estimate: 1 min = 5 XP base)
            result.MinutesCompleted = Math.Min(result.TodayXp / XpPerMinute, 30);
            
            // Calculate questions correct from XP (rough estimate: varies)
            result.QuestionsCorrect = result.TodayXp / 15;
            // These values are derived from XP, not from recorded answers. At 200 XP, minutes are
            // 200 / 5 = 40 capped to 30, questions are 200 / 15 = 13, and accuracy is 85 + 200 %
            // 15 = 90, so accuracy stays between 85 and 99. Accuracy is 0 when no module was
            // completed today.
            result.TodayAccuracy = result.ModulesCompletedToday > 0 
                ? 85 + (result.TodayXp % 15)
                : 0;

            // Get current module in progress
            var activeProgress = await _context.ModuleProgresses
                .Where(mp => mp.UserId == userId && mp.Status == ModuleProgressStatus.InProgress 
                    && mp.DeletedAt == null)
                .OrderByDescending(mp => mp.LastAccessedAt)
                .Select(mp => new 
                { 
                    mp.ModuleId, 
                    mp.CertificateId,
                    Title = mp.Module!.Title
                })
                .FirstOrDefaultAsync(cancellationToken);

            // With no in-progress module, CurrentModuleName and ContinueUrl keep their DTO
            // defaults.
            if (activeProgress != null)
            {
                result.CurrentModuleName = activeProgress.Title;
                // The link carries both ids so the module opens under the certificate it is being
                // studied for.
                result.ContinueUrl = $"/app/training/module/{activeProgress.ModuleId}?certificateId={activeProgress.CertificateId}";
            }

            // Get recommended modules (next uncompleted modules from active certificates)
            var userCertificates = await _context.Certificates
                .Where(c => c.UserId == userId && c.Status == CertificateStatus.Active 
                    && c.DeletedAt == null)
                .Include(c => c.CertificationDefinition!)
                .ToListAsync(cancellationToken);

            // Only the first three active certificates in the order the database returns them are
            // used. Each one costs two more queries and adds at most one module, the lowest
            // SequenceOrder not yet completed.
            foreach (var cert in userCertificates.Take(3))
            {
                // Get completed modules for this certificate
                var completedModuleIds = await _context.ModuleProgresses
                    .Where(mp => mp.CertificateId == cert.Id && mp.Status == ModuleProgressStatus.Completed
                        && mp.DeletedAt == null)
                    .Select(mp => mp.ModuleId)
                    .ToListAsync(cancellationToken);

                // Get next uncompleted module
                var nextModule = await _context.CertificationModules
                    .Where(m => m.CertificationDefinitionId == cert.CertificationDefinitionId 
                        && m.IsActive
                        && m.DeletedAt == null
                        && !completedModuleIds.Contains(m.Id))
                    .OrderBy(m => m.SequenceOrder)
                    .Select(m => new RecommendedModuleDto
                    {
                        Id = m.Id,
                        CertificateId = cert.Id,
                        Title = m.Title,
                        Icon = GetModuleIcon(m.ContentType),
                        CertificationCode = cert.CertificationDefinition!.Code,
                        DurationMinutes = m.DurationMinutes,
                        XpReward = BaseModuleXp + (m.DurationMinutes * XpPerMinute)
                    })
                    .FirstOrDefaultAsync(cancellationToken);

                // A certificate whose active modules are all completed adds nothing, so fewer than
                // three recommendations can come back.
                if (nextModule != null)
                {
                    result.RecommendedModules.Add(nextModule);
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so callers cannot tell a failed load from a user with
            // no data.
            _logger.LogError(ex, "Error loading daily training data for user {UserId}", userId);
        }

        return result;
    }

    private static string GetModuleIcon(ModuleContentType contentType)
    {
        // Content types not listed here fall back to the last, default icon.
        return contentType switch
        {
            ModuleContentType.Video => "🎬",
            ModuleContentType.ReadingMaterial => "📄",
            ModuleContentType.Simulation => "🎮",
            ModuleContentType.MicroQuiz => "❓",
            _ => "📚"
        };
    }
}
