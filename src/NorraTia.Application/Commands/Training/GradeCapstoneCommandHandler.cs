/*
 * Grades a submitted capstone project on a University certification and, when nothing else is
 * left, tries to finish the certification at once. HandleAsync first checks the caller and the
 * request, then loads the certificate with its definition's modules, its exams and its module
 * progress, and rejects it unless it is in progress, University category, submitted and not yet
 * graded. It records the grade, works out which other diploma requirements are still open, and
 * saves. It then awards capstone XP (only on a pass), checks achievements for the certificate's
 * owner and builds the result. Only a pass with no open requirements triggers the completion
 * service.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

public class GradeCapstoneCommandHandler : ICommandHandler<GradeCapstoneCommand, GradeCapstoneResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITrainingGamificationService _gamificationService;
    private readonly ICertificationCompletionService _completionService;
    private readonly ILogger<GradeCapstoneCommandHandler> _logger;

    public GradeCapstoneCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITrainingGamificationService gamificationService,
        ICertificationCompletionService completionService,
        ILogger<GradeCapstoneCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _gamificationService = gamificationService;
        _completionService = completionService;
        _logger = logger;
    }

    /// <summary>
    /// Every refusal returns Success false with an ErrorMessage rather than throwing. The order of
    /// the checks decides which message a caller sees when several apply.
    /// </summary>
    public async Task<GradeCapstoneResult> HandleAsync(
        GradeCapstoneCommand command,
        CancellationToken cancellationToken = default)
    {
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
        {
            return new GradeCapstoneResult
            {
                Success = false,
                ErrorMessage = "User not authenticated"
            };
        }

        if (string.IsNullOrWhiteSpace(command.Grade))
        {
            return new GradeCapstoneResult
            {
                Success = false,
                ErrorMessage = "Grade is required"
            };
        }

        try
        {
            var certificate = await _context.Certificates
                .Include(c => c.CertificationDefinition)
                    .ThenInclude(d => d.Modules)
                .Include(c => c.Exams)
                .Include(c => c.ModuleProgress)
                .Where(c => c.Id == command.CertificateId && c.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (certificate == null)
            {
                return new GradeCapstoneResult
                {
                    Success = false,
                    ErrorMessage = "Certificate not found"
                };
            }

            // This ownership check comes before the role check, so even an Admin or SuperAdmin who
            // owns the certificate gets the own-capstone message.
            if (certificate.UserId == userId)
            {
                return new GradeCapstoneResult
                {
                    Success = false,
                    ErrorMessage = "You cannot grade your own capstone project"
                };
            }

            if (!_currentUserService.IsInRole("Admin") && !_currentUserService.IsInRole("SuperAdmin"))
            {
                return new GradeCapstoneResult
                {
                    Success = false,
                    ErrorMessage = "You do not have access to this certificate"
                };
            }

            if (certificate.Status != CertificateStatus.InProgress)
            {
                return new GradeCapstoneResult
                {
                    Success = false,
                    ErrorMessage = "This certification is no longer in progress"
                };
            }

            var definition = certificate.CertificationDefinition;
            if (definition.Category != CertificationCategory.University)
            {
                return new GradeCapstoneResult
                {
                    Success = false,
                    ErrorMessage = "Capstone projects are only available for University diploma certifications"
                };
            }

            // Check if capstone has been submitted
            if (certificate.CapstoneSubmittedAt == null)
            {
                return new GradeCapstoneResult
                {
                    Success = false,
                    ErrorMessage = "No capstone project has been submitted for this certification"
                };
            }

            // Check if already graded
            if (certificate.CapstoneGrade != null)
            {
                return new GradeCapstoneResult
                {
                    Success = false,
                    ErrorMessage = "Capstone project has already been graded"
                };
            }

            // Record the grade
            certificate.GradeCapstone(command.Grade, command.Feedback);

            // Check remaining requirements for certificate completion
            var remainingRequirements = new List<string>();

            if (!command.Passed)
            {
                remainingRequirements.Add("Capstone project not passed");
            }

            // A null OralExamPassed counts as not passed, the same as false.
            if (certificate.OralExamPassed != true)
            {
                remainingRequirements.Add("Oral exam not passed");
            }

            // A written or practical exam counts only if it is completed, marked passed and not
            // soft-deleted. One such exam of each type is enough.
            var hasWrittenPass = certificate.Exams.Any(e =>
                e.ExamType == CertificationExamType.Written &&
                e.Status == CertificationExamStatus.Completed &&
                e.Passed == true &&
                e.DeletedAt == null);
            if (!hasWrittenPass)
            {
                remainingRequirements.Add("Written exam not passed");
            }

            var hasPracticalPass = certificate.Exams.Any(e =>
                e.ExamType == CertificationExamType.Practical &&
                e.Status == CertificationExamStatus.Completed &&
                e.Passed == true &&
                e.DeletedAt == null);
            if (!hasPracticalPass)
            {
                remainingRequirements.Add("Practical exam not passed");
            }

            var completedModules = certificate.ModuleProgress
                .Count(mp => mp.Status == ModuleProgressStatus.Completed && mp.DeletedAt == null);
            var totalModules = definition.Modules.Count;
            // A definition with no modules skips this requirement entirely.
            if (totalModules > 0 && completedModules < totalModules)
            {
                remainingRequirements.Add($"All training modules not completed ({completedModules}/{totalModules})");
            }

            // Everything below runs with the grade already saved. An exception from the XP,
            // achievement or completion calls still returns the generic failure result while the
            // grade stays stored.
            await _context.SaveChangesAsync(cancellationToken);

            // Award XP for passing the capstone
            TrainingXpResult? xpResult = null;
            if (command.Passed)
            {
                // The comparison ignores case, so "A", "a" and "distinction" count as distinction,
                // while "A+" or "B" do not.
                var isDistinction = command.Grade.Equals("A", StringComparison.OrdinalIgnoreCase) ||
                                   command.Grade.Equals("Distinction", StringComparison.OrdinalIgnoreCase);

                // The pass flag is sent as the literal true because this call only happens on a
                // pass. The score is passed on without a range check here.
                xpResult = await _gamificationService.AwardCapstoneXpAsync(
                    certificate.UserId,
                    certificate.Id,
                    command.Score,
                    true,
                    isDistinction,
                    certificate.CurrentMultiplier,
                    cancellationToken);
            }

            // Check for achievements
            var achievements = await _gamificationService.CheckTrainingAchievementsAsync(
                certificate.UserId,
                cancellationToken);

            _logger.LogInformation(
                "Capstone graded for certificate {CertificateId}. Grade: {Grade}, Passed: {Passed}, Score: {Score}%",
                command.CertificateId, command.Grade, command.Passed, command.Score);

            // RemainingRequirements is null rather than an empty list when nothing is open.
            // XpAwarded and BonusXp fall back to 0 and XpDescription to null when no XP was
            // awarded.
            var result = new GradeCapstoneResult
            {
                Success = true,
                CertificateId = command.CertificateId,
                Grade = command.Grade,
                Feedback = command.Feedback,
                Passed = command.Passed,
                AllRequirementsMet = remainingRequirements.Count == 0,
                RemainingRequirements = remainingRequirements.Count > 0 ? remainingRequirements : null,
                XpAwarded = xpResult?.TotalXp ?? 0,
                BonusXp = xpResult?.BonusXp ?? 0,
                XpDescription = xpResult?.Reason,
                AchievementsUnlocked = achievements.Select(a => new UnlockedAchievementDto
                {
                    Name = a.Name,
                    Description = a.Description,
                    Rarity = a.Rarity,
                    XpAwarded = a.XpAwarded,
                    IconUrl = a.IconUrl
                }).ToList()
            };

            // Auto-award diploma when capstone passes and all other requirements are met
            if (command.Passed && remainingRequirements.Count == 0)
            {
                // The diploma fields are filled only when the service reports Awarded true. A null
                // reply, or one not awarded, leaves CertificateAutoAwarded false while the grading
                // itself still succeeds.
                var autoAward = await _completionService.TryAutoCompleteAsync(
                    command.CertificateId,
                    cancellationToken);

                if (autoAward?.Awarded == true)
                {
                    result.CertificateAutoAwarded = true;
                    result.AwardedCertificateNumber = autoAward.CertificateNumber;
                    result.AwardedVerificationCode = autoAward.VerificationCode;
                    result.CertificationXpAwarded = autoAward.XpAwarded;
                    result.CertificationAchievements = autoAward.AchievementsUnlocked;

                    _logger.LogInformation(
                        "Auto-awarded diploma {CertificateNumber} after capstone graded for certificate {CertificateId}",
                        autoAward.CertificateNumber, command.CertificateId);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // The failure result hides the exception detail. That detail goes only to the error
            // log, together with the certificate id.
            _logger.LogError(ex, "Error grading capstone for certificate {CertificateId}", command.CertificateId);
            return new GradeCapstoneResult
            {
                Success = false,
                ErrorMessage = "An error occurred while grading the capstone project"
            };
        }
    }
}
