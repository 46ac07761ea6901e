/*
 * Marks one training module as completed for the signed-in user's certificate enrollment and
 * reports progress toward the certification. HandleAsync checks authentication, that the
 * certificate belongs to the user and is in progress, that the module belongs to its certification
 * definition and that progress on the module was started. It then enforces the video and
 * knowledge-check thresholds unless ForceComplete is set. The completion is saved first; only then
 * does the handler award XP, track daily learning, check achievements and compute progress through
 * GetCertificationStats, which counts only required, active, non-deleted modules. Once every
 * required module is done, the completion service is asked to auto-award the certificate. Failures
 * come back as a result with Success false rather than as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to mark a training module as completed
/// </summary>
public class CompleteModuleCommand : ICommand<CompleteModuleResult>
{
    /// <summary>
    /// The ID of the certification enrollment (Certificate entity)
    /// </summary>
    public Guid CertificateId { get; set; }

    /// <summary>
    /// The ID of the module to complete
    /// </summary>
    public Guid ModuleId { get; set; }

    /// <summary>
    /// Force completion even if requirements not met (admin override)
    /// </summary>
    public bool ForceComplete { get; set; } = false;
}

/// <summary>
/// Result of completing a training module
/// </summary>
public class CompleteModuleResult
{
    /// <summary>
    /// On failure results the nullable progress fields are left null, because only Success and
    /// ErrorMessage (and sometimes the knowledge-check fields) are set.
    /// </summary>
    public bool Success { get; set; }
    public Guid? ModuleProgressId { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int? ModulesCompleted { get; set; }
    public int? TotalModules { get; set; }
    public decimal? OverallProgress { get; set; }
    public bool? CertificationComplete { get; set; }
    public bool? ReadyForExam { get; set; }
    public string? ErrorMessage { get; set; }

    // Gamification fields
    public int XpAwarded { get; set; }
    public int BonusXp { get; set; }
    public string? XpDescription { get; set; }
    public int TotalTrainingXp { get; set; }
    /// <summary>
    /// Starts as an empty list, so failure results return an empty list rather than null.
    /// </summary>
    public List<UnlockedAchievementDto> AchievementsUnlocked { get; set; } = new();
    public bool KnowledgeCheckRequired { get; set; }
    public decimal? MinimumKnowledgeCheckScore { get; set; }

    // Auto-award result fields (populated when the completion triggers certification)
    public bool CertificateAutoAwarded { get; set; }
    public string? AwardedCertificateNumber { get; set; }
    public string? AwardedVerificationCode { get; set; }
    public int CertificationXpAwarded { get; set; }
    public List<string> CertificationAchievements { get; set; } = new();
}

/// <summary>
/// Handler for completing training modules
/// </summary>
public class CompleteModuleCommandHandler : ICommandHandler<CompleteModuleCommand, CompleteModuleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITrainingGamificationService _gamificationService;
    /// <summary>
    /// Used only when the stats show every required module complete, to try to award the
    /// certificate.
    /// </summary>
    private readonly ICertificationCompletionService _completionService;
    private readonly ILogger<CompleteModuleCommandHandler> _logger;

    /// <summary>
    /// Minimum video completion percentage required to complete a module
    /// </summary>
    private static readonly decimal MinVideoCompletionPercent = 90m;

    /// <summary>
    /// Minimum knowledge check score required to complete a module
    /// </summary>
    private static readonly decimal MinKnowledgeCheckScore = 70m;

    public CompleteModuleCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITrainingGamificationService gamificationService,
        ICertificationCompletionService completionService,
        ILogger<CompleteModuleCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _gamificationService = gamificationService;
        _completionService = completionService;
        _logger = logger;
    }

    /// <summary>
    /// Guards return early in a fixed order. A module that is already complete short-circuits
    /// before any threshold check, save or XP award.
    /// </summary>
    public async Task<CompleteModuleResult> HandleAsync(CompleteModuleCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            if (userId == Guid.Empty)
            {
                return new CompleteModuleResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            // Get certificate (enrollment)
            var certificate = await _context.Certificates
                .Include(c => c.ModuleProgress)
                .FirstOrDefaultAsync(c => c.Id == command.CertificateId && c.UserId == userId && c.DeletedAt == null, cancellationToken);

            // The query filters on UserId, so another user's enrollment is reported as not found
            // rather than as forbidden.
            if (certificate == null)
            {
                return new CompleteModuleResult
                {
                    Success = false,
                    ErrorMessage = "Certificate enrollment not found"
                };
            }

            // Only enrollments in the InProgress status accept module completions.
            if (certificate.Status != CertificateStatus.InProgress)
            {
                return new CompleteModuleResult
                {
                    Success = false,
                    ErrorMessage = "Cannot complete modules for a certificate that is not in progress"
                };
            }

            // Get module
            var module = await _context.CertificationModules
                .FirstOrDefaultAsync(m => m.Id == command.ModuleId &&
                                         m.CertificationDefinitionId == certificate.CertificationDefinitionId &&
                                         m.DeletedAt == null, cancellationToken);

            // The module must belong to the certificate's own definition, so a valid module id
            // from another program is rejected.
            if (module == null)
            {
                return new CompleteModuleResult
                {
                    Success = false,
                    ErrorMessage = "Module not found in this certification program"
                };
            }

            // Get module progress
            var progress = await _context.ModuleProgresses
                .FirstOrDefaultAsync(mp => mp.CertificateId == command.CertificateId &&
                                          mp.ModuleId == command.ModuleId &&
                                          mp.UserId == userId &&
                                          mp.DeletedAt == null, cancellationToken);

            // A progress record must already exist; this handler never creates one.
            if (progress == null)
            {
                return new CompleteModuleResult
                {
                    Success = false,
                    ErrorMessage = "Module progress not found. Please start the module first."
                };
            }

            // Check if already completed
            if (progress.Status == ModuleProgressStatus.Completed)
            {
                // Repeat calls on a finished module succeed and return current stats. They skip
                // the thresholds, the save, XP and auto-award, so this handler never awards XP
                // twice for the same progress record.
                var stats = await GetCertificationStats(command.CertificateId, certificate.CertificationDefinitionId, cancellationToken);
                return new CompleteModuleResult
                {
                    Success = true,
                    ModuleProgressId = progress.Id,
                    CompletedAt = progress.CompletedAt,
                    ModulesCompleted = stats.ModulesCompleted,
                    TotalModules = stats.TotalModules,
                    OverallProgress = stats.OverallProgress,
                    CertificationComplete = stats.CertificationComplete,
                    ReadyForExam = stats.CertificationComplete
                };
            }

            // Skip requirement checks if force complete
            if (!command.ForceComplete)
            {
                // Check video completion requirement for video modules
                if (module.ContentType == ModuleContentType.Video && progress.VideoCompletionPercent < MinVideoCompletionPercent)
                {
                    // Only Video modules are checked. Example: 89.5% watched fails the 90
                    // threshold, while exactly 90 passes.
                    return new CompleteModuleResult
                    {
                        Success = false,
                        ErrorMessage = $"You must watch at least {MinVideoCompletionPercent}% of the video to complete this module. Current progress: {progress.VideoCompletionPercent:F1}%"
                    };
                }

                // Check knowledge check requirement if module has embedded questions
                if (module.KnowledgeCheckCount > 0)
                {
                    // Modules without embedded questions skip this block. A missing score means
                    // the knowledge check was never taken.
                    if (!progress.KnowledgeCheckScore.HasValue)
                    {
                        return new CompleteModuleResult
                        {
                            Success = false,
                            ErrorMessage = "You must complete the knowledge check before completing this module",
                            KnowledgeCheckRequired = true,
                            MinimumKnowledgeCheckScore = MinKnowledgeCheckScore
                        };
                    }

                    // The stored score is compared against 70. Example: 69.9 fails and 70 passes.
                    if (progress.KnowledgeCheckScore.Value < MinKnowledgeCheckScore)
                    {
                        return new CompleteModuleResult
                        {
                            Success = false,
                            ErrorMessage = $"You must score at least {MinKnowledgeCheckScore}% on the knowledge check. Your best score: {progress.KnowledgeCheckScore.Value:F1}%",
                            KnowledgeCheckRequired = true,
                            MinimumKnowledgeCheckScore = MinKnowledgeCheckScore
                        };
                    }
                }
            }

            // Detect first-attempt vs re-completion.
            var priorCompletionCount = await _context.ModuleProgresses
                .CountAsync(
                    mp => mp.ModuleId == command.ModuleId &&
                          mp.UserId == userId &&
                          mp.Status == ModuleProgressStatus.Completed &&
                          mp.DeletedAt == null &&
                          mp.Id != progress.Id,
                    cancellationToken);
            // Counts other completed progress rows for this module and user under any certificate,
            // excluding this one; zero means this is a first completion, which is what the XP
            // award is told. Example: a user who finished the module under an earlier enrollment
            // gets isFirstAttempt false.
            var isFirstAttempt = priorCompletionCount == 0;

            // Mark as completed
            progress.Complete();
            // Saving before the gamification calls lets the later stats query see the new
            // completion. An exception after this point still returns the generic failure,
            // although the completion is already stored.
            await _context.SaveChangesAsync(cancellationToken);

            // ===== GAMIFICATION + AUTO-AWARD (after commit) =====

            // 1. Award module XP
            var xpResult = await _gamificationService.AwardModuleCompletionXpAsync(
                userId, command.ModuleId, isFirstAttempt, certificationMultiplier: 1.0m, cancellationToken);

            // 2. Track daily learning activity
            await _gamificationService.TrackDailyLearningAsync(userId, cancellationToken);

            // 3. Check training achievements
            var achievements = await _gamificationService.CheckTrainingAchievementsAsync(userId, cancellationToken);

            // 4. Compute cert-level progress AFTER commit so the new completion is included
            var certStats = await GetCertificationStats(command.CertificateId, certificate.CertificationDefinitionId, cancellationToken);

            _logger.LogInformation(
                "User {UserId} completed module {ModuleTitle} ({ModuleId}). Certification progress: {CompletedCount}/{TotalCount} modules. XP awarded: {XpAwarded}, Achievements: {AchievementCount}",
                userId, module.Title, module.Id, certStats.ModulesCompleted, certStats.TotalModules,
                xpResult.TotalXp, achievements.Count);

            // ReadyForExam mirrors CertificationComplete, and TotalTrainingXp is left at 0 here.
            var result = new CompleteModuleResult
            {
                Success = true,
                ModuleProgressId = progress.Id,
                CompletedAt = progress.CompletedAt,
                ModulesCompleted = certStats.ModulesCompleted,
                TotalModules = certStats.TotalModules,
                OverallProgress = certStats.OverallProgress,
                CertificationComplete = certStats.CertificationComplete,
                ReadyForExam = certStats.CertificationComplete,
                XpAwarded = xpResult.TotalXp,
                BonusXp = xpResult.BonusXp,
                XpDescription = xpResult.Reason,
                TotalTrainingXp = 0,
                AchievementsUnlocked = achievements.Select(a => new UnlockedAchievementDto
                {
                    Name = a.Name,
                    Description = a.Description,
                    Rarity = a.Rarity,
                    XpAwarded = a.XpAwarded,
                    IconUrl = a.IconUrl
                }).ToList()
            };

            // 5. Auto-award the certificate if progress is at 100%
            if (certStats.CertificationComplete)
            {
                // Tried only when the stats report every required module complete. A null result
                // or Awarded false leaves the auto-award fields at their defaults.
                var autoResult = await _completionService.TryAutoCompleteAsync(command.CertificateId, cancellationToken);
                if (autoResult != null && autoResult.Awarded)
                {
                    result.CertificateAutoAwarded = true;
                    result.AwardedCertificateNumber = autoResult.CertificateNumber;
                    result.AwardedVerificationCode = autoResult.VerificationCode;
                    result.CertificationXpAwarded = autoResult.XpAwarded;
                    result.CertificationAchievements = autoResult.AchievementsUnlocked;
                    _logger.LogInformation("Auto-awarded certificate {CertificateNumber} after final module completion for certificate {CertificateId}",
                        autoResult.CertificateNumber, command.CertificateId);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged with both ids and returned as a
            // generic failure message.
            _logger.LogError(ex, "Error completing module {ModuleId} for certificate {CertificateId}",
                command.ModuleId, command.CertificateId);
            return new CompleteModuleResult
            {
                Success = false,
                ErrorMessage = "An error occurred while completing the module"
            };
        }
    }

    /// <summary>
    /// Returns the completed count, required total, percentage and completion flag for one
    /// enrollment. It is used for both the already-completed response and the fresh completion.
    /// </summary>
    private async Task<(int ModulesCompleted, int TotalModules, decimal OverallProgress, bool CertificationComplete)> GetCertificationStats(
        Guid certificateId,
        Guid certificationDefinitionId,
        CancellationToken cancellationToken)
    {
        var totalModules = await _context.CertificationModules
            .CountAsync(m => m.CertificationDefinitionId == certificationDefinitionId &&
                            m.IsRequired &&
                            m.IsActive &&
                            m.DeletedAt == null, cancellationToken);

        // Completed progress rows are joined to required, active, non-deleted modules, so optional
        // or retired modules never count toward progress.
        var completedModules = await _context.ModuleProgresses
            .Where(mp => mp.CertificateId == certificateId &&
                        mp.Status == ModuleProgressStatus.Completed &&
                        mp.DeletedAt == null)
            .Join(_context.CertificationModules.Where(m => m.IsRequired && m.IsActive && m.DeletedAt == null),
                  mp => mp.ModuleId,
                  m => m.Id,
                  (mp, m) => mp)
            .CountAsync(cancellationToken);

        // Example: 3 of 4 required modules gives 75% and not complete, while 4 of 4 gives 100% and
        // complete. With no required modules, progress is 0% and never complete, which also avoids
        // dividing by zero.
        var overallProgress = totalModules > 0 ? ((decimal)completedModules / totalModules) * 100m : 0m;
        var certificationComplete = completedModules >= totalModules && totalModules > 0;

        return (completedModules, totalModules, overallProgress, certificationComplete);
    }
}
