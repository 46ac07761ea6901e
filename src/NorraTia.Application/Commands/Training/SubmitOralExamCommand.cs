/*
 * Records an oral exam result for a University-category certificate, entered by an Admin or
 * SuperAdmin for another user's certificate. The handler loads the certificate with its
 * definition, modules, exams and module progress, then runs guard checks in order and returns a
 * failed result at the first one that fails. When all checks pass, it updates the certificate,
 * adds a new oral exam attempt row, works out which requirements remain and saves. It then awards
 * XP on a pass, checks achievements, and asks the completion service to award the certification
 * once nothing remains. Exceptions are logged and returned as a generic failed result instead of
 * being thrown.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to submit an oral exam result (Diploma certification only)
/// </summary>
public class SubmitOralExamCommand : ICommand<SubmitOralExamResult>
{
    /// <summary>
    /// The lookup skips certificates whose DeletedAt is set, so a soft-deleted certificate gives
    /// "Certificate not found".
    /// </summary>
    public Guid CertificateId { get; set; }

    /// <summary>
    /// Whether the student passed the oral exam
    /// </summary>
    public bool Passed { get; set; }

    /// <summary>
    /// Score percentage (0-100)
    /// </summary>
    public decimal Score { get; set; }

    /// <summary>
    /// Examiner's comments and notes
    /// </summary>
    public string? ExaminerNotes { get; set; }

    /// <summary>
    /// JSON containing question-by-question responses (optional)
    /// </summary>
    public string? ResponsesJson { get; set; }

    /// <summary>
    /// Total time spent in oral exam (seconds)
    /// </summary>
    public int TotalTimeSpentSeconds { get; set; }
}

/// <summary>
/// Result from submitting an oral exam
/// </summary>
public class SubmitOralExamResult
{
    /// <summary>
    /// Failed results set only Success and ErrorMessage, so every other property keeps its default
    /// value.
    /// </summary>
    public bool Success { get; set; }
    public Guid CertificateId { get; set; }
    public bool Passed { get; set; }
    public decimal Score { get; set; }
    public string? ExaminerNotes { get; set; }
    public DateTime? ExamDate { get; set; }

    /// <summary>
    /// Whether all certificate requirements are now met (written + practical + oral + capstone)
    /// </summary>
    public bool AllRequirementsMet { get; set; }

    /// <summary>
    /// List of remaining requirements if not all met
    /// </summary>
    public List<string>? RemainingRequirements { get; set; }

    /// <summary>
    /// XP awarded for passing the oral exam
    /// </summary>
    public int XpAwarded { get; set; }

    /// <summary>
    /// Bonus XP (high score, speed)
    /// </summary>
    public int BonusXp { get; set; }

    /// <summary>
    /// XP description
    /// </summary>
    public string? XpDescription { get; set; }

    /// <summary>
    /// Achievements unlocked from this action
    /// </summary>
    public List<UnlockedAchievementDto> AchievementsUnlocked { get; set; }

    // Certification completion (when all requirements met after oral exam)
    public bool CertificateAutoAwarded { get; set; }
    /// <summary>
    /// These auto-award fields are filled only when the completion service reports Awarded;
    /// otherwise they stay null or zero.
    /// </summary>
    public string? AwardedCertificateNumber { get; set; }
    public string? AwardedVerificationCode { get; set; }
    public int CertificationXpAwarded { get; set; }
    public List<string>? CertificationAchievements { get; set; }

    /// <summary>
    /// Holds the reason for the first guard check that failed, or the generic message when an
    /// exception was caught.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// The handler depends on the current user for identity and roles. It persists through the database
/// context before calling the gamification and completion services, so their calls see the saved
/// oral exam.
/// </summary>
public class SubmitOralExamCommandHandler : ICommandHandler<SubmitOralExamCommand, SubmitOralExamResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITrainingGamificationService _gamificationService;
    private readonly ICertificationCompletionService _completionService;
    private readonly ILogger<SubmitOralExamCommandHandler> _logger;

    public SubmitOralExamCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITrainingGamificationService gamificationService,
        ICertificationCompletionService completionService,
        ILogger<SubmitOralExamCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _gamificationService = gamificationService;
        _completionService = completionService;
        _logger = logger;
    }

    /// <summary>
    /// Returns a result object for every outcome. Validation failures and exceptions both produce
    /// Success false with an ErrorMessage rather than an exception.
    /// </summary>
    public async Task<SubmitOralExamResult> HandleAsync(
        SubmitOralExamCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // Guid.Empty from the current user service is treated as no signed-in user.
            if (userId == Guid.Empty)
            {
                return new SubmitOralExamResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            // Get the certificate with all related entities
            var certificate = await _context.Certificates
                .Include(c => c.CertificationDefinition)
                    .ThenInclude(d => d.Modules)
                .Include(c => c.Exams)
                .Include(c => c.ModuleProgress)
                .FirstOrDefaultAsync(c => c.Id == command.CertificateId && c.DeletedAt == null, cancellationToken);

            // No certificate matched both the Id and the not-deleted filter.
            if (certificate == null)
            {
                return new SubmitOralExamResult
                {
                    Success = false,
                    ErrorMessage = "Certificate not found"
                };
            }

            // Security check: the result is recorded by an examiner, never by the certificate's own student
            if (certificate.UserId == userId)
            {
                return new SubmitOralExamResult
                {
                    Success = false,
                    ErrorMessage = "You cannot grade your own oral exam"
                };
            }

            // This role check runs after the self-grading check. An Admin who opens their own
            // certificate therefore gets the self-grading message, not this one.
            if (!_currentUserService.IsInRole("Admin") && !_currentUserService.IsInRole("SuperAdmin"))
            {
                return new SubmitOralExamResult
                {
                    Success = false,
                    ErrorMessage = "You do not have access to this certificate"
                };
            }

            // Must be in progress
            if (certificate.Status != CertificateStatus.InProgress)
            {
                return new SubmitOralExamResult
                {
                    Success = false,
                    ErrorMessage = "This certification is no longer in progress"
                };
            }

            // Must be a Diploma (University category)
            var definition = certificate.CertificationDefinition;
            // Only University definitions offer oral exams; every other category is rejected
            // before any state changes.
            if (definition.Category != CertificationCategory.University)
            {
                return new SubmitOralExamResult
                {
                    Success = false,
                    ErrorMessage = "Oral exams are only available for University diploma certifications"
                };
            }

            // Check if oral exam already passed
            if (certificate.OralExamPassed == true)
            {
                // OralExamPassed is compared with true, so both null (never taken) and false
                // (failed earlier) let a new attempt through.
                return new SubmitOralExamResult
                {
                    Success = false,
                    ErrorMessage = "Oral exam has already been passed for this certification"
                };
            }

            // Check written exam is passed (prerequisite)
            var writtenPassed = certificate.Exams.Any(e =>
                e.ExamType == CertificationExamType.Written &&
                e.Status == CertificationExamStatus.Completed &&
                e.Passed == true &&
                !e.DeletedAt.HasValue);

            // One written exam that is Completed, Passed and not soft-deleted is enough. Failed or
            // deleted attempts alongside it do not matter.
            if (!writtenPassed)
            {
                return new SubmitOralExamResult
                {
                    Success = false,
                    ErrorMessage = "You must pass the written exam before taking the oral exam"
                };
            }

            // Check practical exam is passed (prerequisite)
            var practicalPassed = certificate.Exams.Any(e =>
                e.ExamType == CertificationExamType.Practical &&
                e.Status == CertificationExamStatus.Completed &&
                e.Passed == true &&
                !e.DeletedAt.HasValue);

            // The practical exam uses the same rule as the written one and is checked second, so a
            // student missing both exams sees only the written-exam message.
            if (!practicalPassed)
            {
                return new SubmitOralExamResult
                {
                    Success = false,
                    ErrorMessage = "You must pass the practical exam before taking the oral exam"
                };
            }

            // Record the oral exam result on the certificate
            certificate.RecordOralExamResult(command.Passed, command.ExaminerNotes);

            // Create an exam attempt record
            var attemptNumber = certificate.Exams.Count(e =>
                e.ExamType == CertificationExamType.Oral &&
                !e.DeletedAt.HasValue) + 1;

            // The attempt number counts the non-deleted oral exams loaded with the certificate,
            // plus one. For example, two earlier attempts give attempt 3. The written exam's
            // passing score is used as the oral exam's passing score.
            var oralExam = CertificationExam.StartOralExam(
                certificate.Id,
                certificate.UserId,
                passingScore: definition.PassingScoreWritten, // Use written passing score as baseline
                attemptNumber: attemptNumber);

            // The command's Passed flag and Score are passed in separately. This handler does not
            // compare the score against the passing score.
            oralExam.RecordOralResult(
                passed: command.Passed,
                score: command.Score,
                examinerNotes: command.ExaminerNotes,
                timeSpentSeconds: command.TotalTimeSpentSeconds);

            // The new exam row is only tracked at this point. It is stored, together with the
            // certificate change, by the SaveChangesAsync call below.
            _context.CertificationExams.Add(oralExam);

            // Build list of remaining requirements
            var remainingRequirements = new List<string>();
            // Each unmet requirement adds one message. For example, a failed oral, an ungraded
            // capstone and 3 of 5 modules completed give three entries.
            if (!command.Passed)
                remainingRequirements.Add("Oral exam not passed");

            // For diploma, check capstone (required for diploma)
            if (certificate.CapstoneGrade == null)
                remainingRequirements.Add("Capstone project not graded");

            // Check modules
            var totalModules = definition.Modules.Count;
            // Only non-deleted progress rows with status Completed are counted, and they are
            // compared with the number of modules in the definition.
            var completedModules = certificate.ModuleProgress.Count(mp =>
                mp.Status == ModuleProgressStatus.Completed && !mp.DeletedAt.HasValue);
            // A definition with no modules never adds a module requirement.
            if (totalModules > 0 && completedModules < totalModules)
                remainingRequirements.Add($"All training modules not completed ({completedModules}/{totalModules})");

            // The save happens before the XP, achievement and completion calls. If any of those
            // calls throws, the recorded result and the new exam row remain stored even though the
            // caller receives a failure.
            await _context.SaveChangesAsync(cancellationToken);

            // Award XP
            TrainingXpResult? xpResult = null;
            // XP is awarded only for a pass. The score and the certificate's current multiplier
            // are passed along, and the result supplies the total, the bonus and the reason text.
            if (command.Passed)
            {
                xpResult = await _gamificationService.AwardOralExamXpAsync(
                    certificate.UserId,
                    oralExam.Id,
                    command.Score,
                    passed: true,
                    certificate.CurrentMultiplier,
                    cancellationToken);
            }

            // Check for achievements
            var achievements = await _gamificationService.CheckTrainingAchievementsAsync(certificate.UserId, cancellationToken);

            // Logs the attempt number together with the outcome so repeated attempts on one
            // certificate can be told apart.
            _logger.LogInformation(
                "Oral exam submitted for certificate {CertificateId}. Passed: {Passed}, Score: {Score}%, Attempt: {Attempt}",
                command.CertificateId, command.Passed, command.Score, attemptNumber);

            // ExamDate is the UTC time when this result is built. RemainingRequirements is null
            // rather than an empty list when nothing remains. The XP fields are zero and the
            // description is null when no XP was awarded.
            var result = new SubmitOralExamResult
            {
                Success = true,
                CertificateId = command.CertificateId,
                Passed = command.Passed,
                Score = command.Score,
                ExaminerNotes = command.ExaminerNotes,
                ExamDate = DateTime.UtcNow,
                AllRequirementsMet = remainingRequirements.Count == 0,
                RemainingRequirements = remainingRequirements.Count > 0 ? remainingRequirements : null,
                XpAwarded = xpResult?.TotalXp ?? 0,
                BonusXp = xpResult?.BonusXp ?? 0,
                XpDescription = xpResult?.Reason,
                AchievementsUnlocked = achievements
                    .Select(a => new UnlockedAchievementDto
                    {
                        Name = a.Name,
                        Description = a.Description,
                        Rarity = a.Rarity,
                        XpAwarded = a.XpAwarded,
                        IconUrl = a.IconUrl
                    })
                    .ToList()
            };

            // If oral exam passed and all requirements met, auto-award certification
            if (command.Passed && remainingRequirements.Count == 0)
            {
                // Auto-completion is tried only when the oral exam was passed and the
                // remaining-requirements list is empty. A null result, or one with Awarded false,
                // leaves the auto-award fields at their defaults.
                var completionResult = await _completionService.TryAutoCompleteAsync(command.CertificateId, cancellationToken);
                if (completionResult != null && completionResult.Awarded)
                {
                    result.CertificateAutoAwarded = true;
                    result.AwardedCertificateNumber = completionResult.CertificateNumber;
                    result.AwardedVerificationCode = completionResult.VerificationCode;
                    result.CertificationXpAwarded = completionResult.XpAwarded;
                    result.CertificationAchievements = completionResult.AchievementsUnlocked;
                    _logger.LogInformation(
                        "Auto-awarded diploma {CertificateNumber} after oral exam passed for certificate {CertificateId}",
                        completionResult.CertificateNumber, command.CertificateId);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged with the certificate id and turned
            // into a generic failure message.
            _logger.LogError(ex, "Error submitting oral exam for certificate {CertificateId}", command.CertificateId);
            return new SubmitOralExamResult
            {
                Success = false,
                ErrorMessage = "An error occurred while submitting the oral exam result"
            };
        }
    }
}
