/*
 * Manages the lifecycle of a user's certification: reading definitions, checking eligibility and
 * enrolling, tracking per-module progress, running written and practical exams, issuing
 * credentials on completion, tracking tier advancement, and building leaderboard and stats views.
 * All data goes through one TenantDbContext. Most operations load an entity, call one domain
 * method on it (Start, Complete, SubmitAnswers, TrackSession and so on), then save, so the scoring
 * and state rules of those entities decide the outcome. The expected order is enroll, complete
 * modules until readiness is met, pass the written exam, then call CompleteCertificationAsync.
 * Almost every query skips soft-deleted rows by requiring DeletedAt to be null.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Certification;

public class CertificationService : ICertificationService
{
    /// <summary>
    /// Every query and save in this class goes through this one context, so pending changes added
    /// by one method are flushed by whichever SaveChangesAsync runs next, including the saves
    /// inside RecordQuestionUsageAsync.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly ILogger<CertificationService> _logger;
    /// <summary>
    /// Read only by GetOrCreateModuleProgressAsync, which acts on the calling user; every other
    /// method takes the user or certificate id explicitly.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;

    public CertificationService(
        TenantDbContext context,
        ILogger<CertificationService> logger,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _logger = logger;
        _currentUserService = currentUserService;
    }

    #region Certification Definitions

    /// <summary>
    /// Returns only active, non-deleted definitions, grouped by category, then department, then
    /// display order, so callers can render them in sections without re-sorting.
    /// </summary>
    public async Task<List<CertificationDefinition>> GetAllDefinitionsAsync(CancellationToken cancellationToken = default)
    {
        return await _context.CertificationDefinitions
            .Where(d => d.DeletedAt == null && d.IsActive)
            .OrderBy(d => d.Category)
            .ThenBy(d => d.Department)
            .ThenBy(d => d.DisplayOrder)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Same filter as GetAllDefinitionsAsync, narrowed to one category; category is not in the sort
    /// because it is constant here.
    /// </summary>
    public async Task<List<CertificationDefinition>> GetDefinitionsByCategoryAsync(CertificationCategory category, CancellationToken cancellationToken = default)
    {
        return await _context.CertificationDefinitions
            .Where(d => d.DeletedAt == null && d.IsActive && d.Category == category)
            .OrderBy(d => d.Department)
            .ThenBy(d => d.DisplayOrder)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The input is upper-cased before comparison, so a lookup matches only definitions whose
    /// stored Code is upper-case. Unlike the list methods, inactive definitions are still returned
    /// here and from GetDefinitionByIdAsync.
    /// </summary>
    public async Task<CertificationDefinition?> GetDefinitionByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        return await _context.CertificationDefinitions
            .FirstOrDefaultAsync(d => d.DeletedAt == null && d.Code == code.ToUpperInvariant(), cancellationToken);
    }

    public async Task<CertificationDefinition?> GetDefinitionByIdAsync(Guid definitionId, CancellationToken cancellationToken = default)
    {
        return await _context.CertificationDefinitions
            .FirstOrDefaultAsync(d => d.DeletedAt == null && d.Id == definitionId, cancellationToken);
    }

    #endregion

    #region Enrollment

    /// <summary>
    /// Returns ineligible early for an unknown definition or for an existing in-progress or
    /// completed enrollment; otherwise it collects missing prerequisite codes and compares the
    /// user's totals across all completed certificates with the definition's minimums. Hours and
    /// success rate are pooled across every completed certification, not only related ones.
    /// </summary>
    public async Task<CertificationEligibilityResult> CheckEligibilityAsync(Guid userId, Guid certificationDefinitionId, CancellationToken cancellationToken = default)
    {
        var definition = await GetDefinitionByIdAsync(certificationDefinitionId, cancellationToken);
        if (definition == null)
        {
            return new CertificationEligibilityResult(false, new List<string> { "Certification not found" }, 0, 0, 0, 0);
        }

        var missingPrerequisites = new List<string>();
        // These stay at zero for a user with no completed certificates, so such a user is eligible
        // only when the definition's minimum hours and minimum success rate are both zero or less.
        decimal totalHours = 0;
        decimal currentSuccessRate = 0;

        // Check if user is already enrolled or completed
        var existingCert = await _context.Certificates
            .FirstOrDefaultAsync(c => c.DeletedAt == null &&
                                     c.UserId == userId &&
                                     c.CertificationDefinitionId == certificationDefinitionId &&
                                     (c.Status == CertificateStatus.InProgress || c.Status == CertificateStatus.Completed),
                                     cancellationToken);

        // Only InProgress and Completed block re-enrollment, so a user whose earlier certificate
        // has any other status can enroll again.
        if (existingCert != null)
        {
            var status = existingCert.Status == CertificateStatus.Completed ? "already completed" : "already enrolled";
            return new CertificationEligibilityResult(false, new List<string> { $"User is {status} in this certification" }, 0, 0, 0, 0);
        }

        // Check prerequisites
        if (!string.IsNullOrEmpty(definition.PrerequisitesJson))
        {
            // PrerequisitesJson is read as a JSON array of definition codes; a null or empty
            // string means no prerequisites.
            var prerequisiteCodes = JsonSerializer.Deserialize<List<string>>(definition.PrerequisitesJson);
            if (prerequisiteCodes != null)
            {
                // Get user's completed certifications
                var completedCertCodes = await _context.Certificates
                    .Where(c => c.DeletedAt == null && c.UserId == userId && c.Status == CertificateStatus.Completed)
                    .Include(c => c.CertificationDefinition)
                    .Select(c => c.CertificationDefinition.Code)
                    .ToListAsync(cancellationToken);

                foreach (var prereqCode in prerequisiteCodes)
                {
                    // List.Contains on strings is an exact, case-sensitive match against the
                    // completed definitions' codes. A code listed twice in the prerequisites is
                    // reported twice when missing.
                    if (!completedCertCodes.Contains(prereqCode))
                    {
                        missingPrerequisites.Add(prereqCode);
                    }
                }
            }
        }

        // Calculate user's current stats (based on all completed certifications)
        var userCerts = await _context.Certificates
            .Where(c => c.DeletedAt == null && c.UserId == userId && c.Status == CertificateStatus.Completed)
            .ToListAsync(cancellationToken);

        // Sum over an empty list is zero; Average would throw on an empty sequence, which is why
        // it runs only when at least one completed certificate exists.
        totalHours = userCerts.Sum(c => c.TotalHoursInRole);
        if (userCerts.Count > 0)
        {
            currentSuccessRate = userCerts.Average(c => c.SuccessRate);
        }

        // All three conditions must hold. Example: no missing prerequisites, 120 hours against a
        // minimum of 100, and an average success rate of 82 against a minimum of 85 gives false,
        // because 82 is below 85.
        return new CertificationEligibilityResult(
            missingPrerequisites.Count == 0 &&
            totalHours >= definition.MinimumHoursRequired &&
            currentSuccessRate >= definition.MinimumSuccessRate,
            missingPrerequisites,
            totalHours,
            definition.MinimumHoursRequired,
            currentSuccessRate,
            definition.MinimumSuccessRate);
    }

    /// <summary>
    /// Enrollment is refused unless CheckEligibilityAsync passes. It then adds the certificate and
    /// one progress record per active module of the definition, and writes them all with one
    /// SaveChangesAsync call.
    /// </summary>
    public async Task<Domain.Entities.Certificate> EnrollAsync(Guid userId, Guid certificationDefinitionId, CancellationToken cancellationToken = default)
    {
        var eligibility = await CheckEligibilityAsync(userId, certificationDefinitionId, cancellationToken);
        if (!eligibility.IsEligible)
        {
            // Only the missing prerequisite codes are listed in the message, so when the shortfall
            // is in hours or success rate the text after the colon is empty.
            throw new InvalidOperationException($"User is not eligible for this certification: {string.Join(", ", eligibility.MissingPrerequisites)}");
        }

        var certificate = Domain.Entities.Certificate.Enroll(userId, certificationDefinitionId);
        _context.Certificates.Add(certificate);

        // Create module progress records for all modules
        var modules = await GetModulesAsync(certificationDefinitionId, cancellationToken);
        // Progress records use certificate.Id before any save, so the certificate and its progress
        // rows go to the database together in the save below.
        foreach (var module in modules)
        {
            var progress = ModuleProgress.Create(certificate.Id, module.Id, userId);
            _context.ModuleProgresses.Add(progress);
        }

        // Saving once at the end means the certificate is not stored without its module progress
        // rows when this call throws before this point.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("User {UserId} enrolled in certification {CertificationId}", userId, certificationDefinitionId);
        return certificate;
    }

    /// <summary>
    /// A null status returns certificates of every status; newest enrollment first.
    /// </summary>
    public async Task<List<Domain.Entities.Certificate>> GetUserCertificatesAsync(Guid userId, CertificateStatus? status = null, CancellationToken cancellationToken = default)
    {
        var query = _context.Certificates
            .Include(c => c.CertificationDefinition)
            .Where(c => c.DeletedAt == null && c.UserId == userId);

        if (status.HasValue)
        {
            query = query.Where(c => c.Status == status.Value);
        }

        return await query.OrderByDescending(c => c.EnrolledAt).ToListAsync(cancellationToken);
    }

    public async Task<Domain.Entities.Certificate?> GetCertificateByIdAsync(Guid certificateId, CancellationToken cancellationToken = default)
    {
        return await _context.Certificates
            .Include(c => c.CertificationDefinition)
            .FirstOrDefaultAsync(c => c.DeletedAt == null && c.Id == certificateId, cancellationToken);
    }

    /// <summary>
    /// Returns null when no non-deleted certificate has this code; a certificate that exists but is
    /// not currently valid still returns a result with IsValid false, so callers can tell an
    /// unknown code from an invalid one.
    /// </summary>
    public async Task<CertificateVerificationResult?> VerifyCertificateAsync(string verificationCode, CancellationToken cancellationToken = default)
    {
        var cert = await _context.Certificates
            .Include(c => c.CertificationDefinition)
            .Include(c => c.User)
            .FirstOrDefaultAsync(c => c.DeletedAt == null && c.VerificationCode == verificationCode, cancellationToken);

        if (cert == null)
        {
            return null;
        }

        // Valid means completed and either without an expiry or expiring strictly after the
        // current UTC time; a certificate whose ExpiresAt equals now counts as expired.
        var isValid = cert.Status == CertificateStatus.Completed &&
                      (cert.ExpiresAt == null || cert.ExpiresAt > DateTime.UtcNow);

        return new CertificateVerificationResult(
            isValid,
            cert.User?.UserName,
            cert.CertificationDefinition?.Name,
            cert.Tier,
            cert.CompletedAt,
            cert.ExpiresAt);
    }

    #endregion

    #region Module Progress

    /// <summary>
    /// Only active, non-deleted modules in sequence order; EnrollAsync uses this list, so inactive
    /// modules get no progress record at enrollment.
    /// </summary>
    public async Task<List<CertificationModule>> GetModulesAsync(Guid certificationDefinitionId, CancellationToken cancellationToken = default)
    {
        return await _context.CertificationModules
            .Where(m => m.DeletedAt == null && m.IsActive && m.CertificationDefinitionId == certificationDefinitionId)
            .OrderBy(m => m.SequenceOrder)
            .ToListAsync(cancellationToken);
    }

    public async Task<CertificationModule?> GetModuleByIdAsync(Guid moduleId, CancellationToken cancellationToken = default)
    {
        return await _context.CertificationModules
            .FirstOrDefaultAsync(m => m.DeletedAt == null && m.Id == moduleId, cancellationToken);
    }

    /// <summary>
    /// Works for the current user: returns null when there is no user id or no module, otherwise
    /// finds the in-progress certificate for the module's definition, enrolling automatically if
    /// none exists. It then finds or creates the progress row and starts it. The auto-enroll path
    /// throws InvalidOperationException from EnrollAsync when the user is not eligible.
    /// </summary>
    public async Task<ModuleProgress?> GetOrCreateModuleProgressAsync(Guid moduleId, CancellationToken cancellationToken = default)
    {
        var userId = _currentUserService.UserId;
        // An empty Guid is treated as no signed-in user.
        if (userId == Guid.Empty)
            return null;

        var module = await GetModuleByIdAsync(moduleId, cancellationToken);
        if (module == null)
            return null;

        // Get or create certificate enrollment
        var certificate = await _context.Certificates
            .FirstOrDefaultAsync(c => c.DeletedAt == null &&
                                     c.UserId == userId &&
                                     c.CertificationDefinitionId == module.CertificationDefinitionId &&
                                     c.Status == CertificateStatus.InProgress, cancellationToken);

        // Only an InProgress certificate counts; if the user's certificate for this definition is
        // Completed, EnrollAsync is called and refuses with an already-completed message.
        if (certificate == null)
        {
            // Auto-enroll user in certification
            certificate = await EnrollAsync(userId, module.CertificationDefinitionId, cancellationToken);
        }

        // Get or create progress record
        var progress = await _context.ModuleProgresses
            .Include(p => p.Module)
            .FirstOrDefaultAsync(p => p.DeletedAt == null &&
                                     p.CertificateId == certificate.Id &&
                                     p.ModuleId == moduleId, cancellationToken);

        // EnrollAsync creates rows only for active modules, while GetModuleByIdAsync does not
        // filter on IsActive, so an inactive module, or one added after enrollment, reaches this
        // branch and gets its row here.
        if (progress == null)
        {
            progress = ModuleProgress.Create(certificate.Id, moduleId, userId);
            _context.ModuleProgresses.Add(progress);
            await _context.SaveChangesAsync(cancellationToken);
        }

        // Start the module if not started
        if (progress.Status == ModuleProgressStatus.NotStarted)
        {
            // Starting only from NotStarted makes repeated calls leave an already started or
            // completed module untouched.
            progress.Start();
            await _context.SaveChangesAsync(cancellationToken);
        }

        return progress;
    }

    /// <summary>
    /// Delegates to GetModulesAsync with the same filter and order.
    /// </summary>
    public async Task<List<CertificationModule>> GetModulesForDefinitionAsync(Guid certificationDefinitionId, CancellationToken cancellationToken = default)
    {
        return await GetModulesAsync(certificationDefinitionId, cancellationToken);
    }

    /// <summary>
    /// Ordered by the module's sequence; Include loads Module so the ordering and
    /// CalculateCompletionPercentageAsync can read IsRequired.
    /// </summary>
    public async Task<List<ModuleProgress>> GetModuleProgressAsync(Guid certificateId, CancellationToken cancellationToken = default)
    {
        return await _context.ModuleProgresses
            .Include(p => p.Module)
            .Where(p => p.DeletedAt == null && p.CertificateId == certificateId)
            .OrderBy(p => p.Module.SequenceOrder)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Looks up the row by certificate and module pair rather than by progress id; a missing row is
    /// an error rather than being created, unlike GetOrCreateModuleProgressAsync.
    /// </summary>
    public async Task<ModuleProgress> StartModuleAsync(Guid certificateId, Guid moduleId, CancellationToken cancellationToken = default)
    {
        var progress = await _context.ModuleProgresses
            .FirstOrDefaultAsync(p => p.DeletedAt == null && p.CertificateId == certificateId && p.ModuleId == moduleId, cancellationToken);

        if (progress == null)
        {
            throw new InvalidOperationException("Module progress record not found");
        }

        progress.Start();
        await _context.SaveChangesAsync(cancellationToken);
        return progress;
    }

    /// <summary>
    /// Loads the row and passes position, percentage and added watch time to the entity, which owns
    /// how they are stored or accumulated; a missing or deleted row throws.
    /// </summary>
    public async Task<ModuleProgress> UpdateVideoProgressAsync(Guid progressId, int positionSeconds, decimal completionPercent, int additionalTimeSeconds, CancellationToken cancellationToken = default)
    {
        var progress = await _context.ModuleProgresses
            .FirstOrDefaultAsync(p => p.DeletedAt == null && p.Id == progressId, cancellationToken);

        if (progress == null)
        {
            throw new InvalidOperationException("Module progress not found");
        }

        progress.UpdateVideoProgress(positionSeconds, completionPercent, additionalTimeSeconds);
        await _context.SaveChangesAsync(cancellationToken);
        return progress;
    }

    /// <summary>
    /// Stores the bookmarks string as given through the entity; the JSON is not parsed or checked
    /// here.
    /// </summary>
    public async Task UpdateModuleBookmarksAsync(Guid progressId, string bookmarksJson, CancellationToken cancellationToken = default)
    {
        var progress = await _context.ModuleProgresses
            .FirstOrDefaultAsync(p => p.DeletedAt == null && p.Id == progressId, cancellationToken);

        if (progress == null)
        {
            throw new InvalidOperationException("Module progress not found");
        }

        progress.SetBookmarks(bookmarksJson);
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Same pattern as bookmarks: the notes string is handed to the entity and saved, with a
    /// missing row raising an error.
    /// </summary>
    public async Task UpdateModuleNotesAsync(Guid progressId, string notesJson, CancellationToken cancellationToken = default)
    {
        var progress = await _context.ModuleProgresses
            .FirstOrDefaultAsync(p => p.DeletedAt == null && p.Id == progressId, cancellationToken);

        if (progress == null)
        {
            throw new InvalidOperationException("Module progress not found");
        }

        progress.SetNotes(notesJson);
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Scores the submitted answers against every active knowledge-check question of the module.
    /// The score and the raw answers are recorded on the progress row, and a per-question result
    /// map is returned. Passing here does not complete the module; CompleteModuleAsync does that
    /// separately.
    /// </summary>
    public async Task<KnowledgeCheckResult> SubmitKnowledgeCheckAsync(Guid progressId, Dictionary<Guid, string> answers, CancellationToken cancellationToken = default)
    {
        var progress = await _context.ModuleProgresses
            .Include(p => p.Module)
            .FirstOrDefaultAsync(p => p.DeletedAt == null && p.Id == progressId, cancellationToken);

        if (progress == null)
        {
            throw new InvalidOperationException("Module progress not found");
        }

        var questions = await GetKnowledgeCheckQuestionsAsync(progress.ModuleId, cancellationToken);
        var correctAnswers = 0;
        var questionResults = new Dictionary<Guid, bool>();

        foreach (var question in questions)
        {
            // Answers keyed by ids that are not among the module's questions are ignored in
            // scoring but are still stored in the serialized answers below.
            if (answers.TryGetValue(question.Id, out var answer))
            {
                var isCorrect = CheckAnswer(question, answer);
                questionResults[question.Id] = isCorrect;
                if (isCorrect) correctAnswers++;

                // Update question statistics
                await RecordQuestionUsageAsync(question.Id, isCorrect, 0, cancellationToken);
            }
            else
            {
                // An unanswered question counts as wrong and, unlike an answered one, is not
                // recorded in the question's usage statistics.
                questionResults[question.Id] = false;
            }
        }

        // Example: 7 correct out of 10 gives 7 / 10 * 100 = 70, which passes; with no questions
        // the score is 0, so the check cannot be passed.
        var score = questions.Count > 0 ? (decimal)correctAnswers / questions.Count * 100 : 0;
        var passed = score >= 70; // 70% to pass knowledge check

        // The entity gets only the score and answers; the passed flag computed above is returned
        // to the caller and not passed to the entity by this call.
        progress.RecordKnowledgeCheck(score, JsonSerializer.Serialize(answers));
        await _context.SaveChangesAsync(cancellationToken);

        return new KnowledgeCheckResult(score, correctAnswers, questions.Count, passed, questionResults);
    }

    /// <summary>
    /// Marks the module done through the entity without checking the knowledge-check result here;
    /// any such rule lives in ModuleProgress.Complete.
    /// </summary>
    public async Task<ModuleProgress> CompleteModuleAsync(Guid progressId, CancellationToken cancellationToken = default)
    {
        var progress = await _context.ModuleProgresses
            .FirstOrDefaultAsync(p => p.DeletedAt == null && p.Id == progressId, cancellationToken);

        if (progress == null)
        {
            throw new InvalidOperationException("Module progress not found");
        }

        progress.Complete();
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Module {ModuleId} completed for certificate {CertificateId}", progress.ModuleId, progress.CertificateId);
        return progress;
    }

    /// <summary>
    /// Percentage of required modules completed; optional modules are ignored. No progress rows
    /// gives 0, while rows that include no required module give 100.
    /// </summary>
    public async Task<decimal> CalculateCompletionPercentageAsync(Guid certificateId, CancellationToken cancellationToken = default)
    {
        var progressRecords = await GetModuleProgressAsync(certificateId, cancellationToken);
        if (progressRecords.Count == 0)
            return 0;

        // Example: 5 progress rows with 4 required modules, 3 of them completed, gives 3 / 4 * 100
        // = 75, which is below the 80 needed by CheckExamReadinessAsync.
        var requiredModules = progressRecords.Where(p => p.Module?.IsRequired == true).ToList();
        if (requiredModules.Count == 0)
            return 100;

        var completedCount = requiredModules.Count(p => p.Status == ModuleProgressStatus.Completed);
        return (decimal)completedCount / requiredModules.Count * 100;
    }

    #endregion

    #region Written Exam

    /// <summary>
    /// Ready needs at least 80 percent of required modules done, fewer than 3 attempts of this exam
    /// type, and no active cooldown after a non-passing attempt. Written and practical attempts are
    /// counted separately.
    /// </summary>
    public async Task<ExamReadinessResult> CheckExamReadinessAsync(Guid certificateId, CertificationExamType examType, CancellationToken cancellationToken = default)
    {
        var certificate = await GetCertificateByIdAsync(certificateId, cancellationToken);
        if (certificate == null)
        {
            throw new InvalidOperationException("Certificate not found");
        }

        var completionPercentage = await CalculateCompletionPercentageAsync(certificateId, cancellationToken);
        var minimumCompletion = 80m; // Require 80% module completion

        // Every non-deleted attempt counts, whatever its status, so abandoned and timed-out exams
        // use up attempts too.
        var attemptsUsed = await _context.CertificationExams
            .CountAsync(e => e.DeletedAt == null &&
                            e.CertificateId == certificateId &&
                            e.ExamType == examType, cancellationToken);

        var maxAttempts = 3; // Maximum 3 attempts

        // The most recent attempt is chosen by CompletedAt; an attempt without a CompletedAt
        // cannot trigger the cooldown below.
        var lastAttempt = await _context.CertificationExams
            .Where(e => e.DeletedAt == null &&
                       e.CertificateId == certificateId &&
                       e.ExamType == examType)
            .OrderByDescending(e => e.CompletedAt)
            .FirstOrDefaultAsync(cancellationToken);

        DateTime? retryAvailableAt = null;
        // Example: a failed attempt completed at 14:00 UTC makes the next attempt available at
        // 14:00 UTC the following day; a passed last attempt sets no cooldown.
        if (lastAttempt != null && lastAttempt.CompletedAt.HasValue && lastAttempt.Passed != true)
        {
            retryAvailableAt = lastAttempt.CompletedAt.Value.AddHours(24); // 24 hour cooldown
        }

        // With 3 attempts already used the result is false even when the cooldown has passed, so
        // the fourth attempt is never allowed.
        var isReady = completionPercentage >= minimumCompletion &&
                      attemptsUsed < maxAttempts &&
                      (retryAvailableAt == null || retryAvailableAt <= DateTime.UtcNow);

        return new ExamReadinessResult(
            isReady,
            completionPercentage,
            minimumCompletion,
            attemptsUsed,
            maxAttempts,
            retryAvailableAt);
    }

    /// <summary>
    /// Checks readiness, draws the definition's configured number of written questions from the
    /// bank, snapshots them as JSON on a new exam with a 60-minute limit, and saves. The attempt
    /// number is one more than the attempts counted by the readiness check.
    /// </summary>
    public async Task<CertificationExam> StartWrittenExamAsync(Guid certificateId, CancellationToken cancellationToken = default)
    {
        var readiness = await CheckExamReadinessAsync(certificateId, CertificationExamType.Written, cancellationToken);
        if (!readiness.IsReady)
        {
            throw new InvalidOperationException("User is not ready to take the exam");
        }

        var certificate = await GetCertificateByIdAsync(certificateId, cancellationToken);
        if (certificate?.CertificationDefinition == null)
        {
            throw new InvalidOperationException("Certificate not found");
        }

        // Get questions from question bank
        var questions = await GetExamQuestionsAsync(
            certificate.CertificationDefinitionId,
            CertificationExamType.Written,
            certificate.CertificationDefinition.ExamQuestionCount,
            cancellationToken);

        // The snapshot carries only display fields, not CorrectAnswerJson, so answers are never
        // stored with the exam; SubmitWrittenExamAsync reloads the bank rows to score. These
        // property names must match ExamQuestionData for that reload to deserialize.
        var questionsJson = JsonSerializer.Serialize(questions.Select(q => new
        {
            q.Id,
            q.QuestionText,
            q.QuestionType,
            q.OptionsJson,
            q.ImageUrl,
            q.Points
        }));

        // The question count passed is how many questions were actually found, which can be fewer
        // than ExamQuestionCount when the bank is small.
        var exam = CertificationExam.StartWrittenExam(
            certificateId,
            certificate.UserId,
            questionsJson,
            questions.Count,
            certificate.CertificationDefinition.PassingScoreWritten,
            readiness.AttemptsUsed + 1,
            timeLimitMinutes: 60);

        _context.CertificationExams.Add(exam);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Written exam started for certificate {CertificateId}", certificateId);
        return exam;
    }

    /// <summary>
    /// Uses the same readiness rules counted against practical attempts only, generates fixed
    /// placeholder scenarios from the definition code, and stores them on a new practical exam with
    /// no time limit argument.
    /// </summary>
    public async Task<CertificationExam> StartPracticalExamAsync(Guid certificateId, CancellationToken cancellationToken = default)
    {
        var readiness = await CheckExamReadinessAsync(certificateId, CertificationExamType.Practical, cancellationToken);
        if (!readiness.IsReady)
        {
            throw new InvalidOperationException("User is not ready to take the practical exam");
        }

        var certificate = await GetCertificateByIdAsync(certificateId, cancellationToken);
        if (certificate?.CertificationDefinition == null)
        {
            throw new InvalidOperationException("Certificate not found");
        }

        // Generate practical scenarios based on certification type
        var scenariosJson = GeneratePracticalScenarios(certificate.CertificationDefinition.Code);
        // Must match the five scenarios that GeneratePracticalScenarios builds.
        var scenarioCount = 5; // Default number of scenarios

        var exam = CertificationExam.StartPracticalExam(
            certificateId,
            certificate.UserId,
            scenariosJson,
            scenarioCount,
            certificate.CertificationDefinition.PassingScorePractical,
            readiness.AttemptsUsed + 1);

        _context.CertificationExams.Add(exam);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Practical exam started for certificate {CertificateId}", certificateId);
        return exam;
    }

    /// <summary>
    /// Rejects exams that are missing, not in progress, or timed out. It scores the answers against
    /// the bank rows of the snapshotted questions, records the result on the exam, and copies a
    /// passing score onto the certificate. Score and Passed are read after SubmitAnswers, so that
    /// entity method sets them.
    /// </summary>
    public async Task<ExamResult> SubmitWrittenExamAsync(Guid examId, Dictionary<Guid, string> answers, CancellationToken cancellationToken = default)
    {
        var exam = await _context.CertificationExams
            .FirstOrDefaultAsync(e => e.DeletedAt == null && e.Id == examId, cancellationToken);

        if (exam == null)
        {
            throw new InvalidOperationException("Exam not found");
        }

        if (exam.Status != CertificationExamStatus.InProgress)
        {
            throw new InvalidOperationException("Exam is not in progress");
        }

        // A timed-out exam is abandoned and saved before throwing, so the abandoned status
        // persists and the attempt still counts toward the limit.
        if (exam.HasTimedOut())
        {
            exam.Abandon();
            await _context.SaveChangesAsync(cancellationToken);
            throw new InvalidOperationException("Exam has timed out");
        }

        // Get questions and check answers
        var questions = JsonSerializer.Deserialize<List<ExamQuestionData>>(exam.QuestionsJson);
        // Deserialize returns null only when the stored JSON is the literal null; malformed JSON
        // throws a JsonException instead.
        if (questions == null)
        {
            throw new InvalidOperationException("Failed to parse exam questions");
        }

        var questionIds = questions.Select(q => q.Id).ToList();
        // This lookup does not filter on DeletedAt or IsActive, so questions removed from the bank
        // after the exam started are still scored.
        var questionBank = await _context.CertificationQuestionBanks
            .Where(q => questionIds.Contains(q.Id))
            .ToListAsync(cancellationToken);

        var correctAnswers = 0;
        foreach (var question in questionBank)
        {
            if (answers.TryGetValue(question.Id, out var answer))
            {
                var isCorrect = CheckAnswer(question, answer);
                if (isCorrect) correctAnswers++;

                // Update question statistics
                await RecordQuestionUsageAsync(question.Id, isCorrect, 0, cancellationToken);
            }
        }

        // Time taken is measured from StartedAt to now in whole seconds, truncated by the cast.
        var timeTaken = (int)(DateTime.UtcNow - exam.StartedAt).TotalSeconds;
        exam.SubmitAnswers(JsonSerializer.Serialize(answers), correctAnswers, timeTaken);

        // Update certificate with exam result
        var certificate = await GetCertificateByIdAsync(exam.CertificateId, cancellationToken);
        if (certificate != null)
        {
            // Only a pass is written to the certificate; a failed attempt leaves the certificate
            // unchanged and shows up only in the exam history.
            if (exam.Passed == true)
            {
                certificate.RecordWrittenExamScore(exam.Score!.Value, true);
            }
        }

        // This save persists the exam result and any certificate update together; question
        // statistics were already saved inside the loop.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Written exam {ExamId} completed with score {Score}%", examId, exam.Score);

        return new ExamResult(
            examId,
            exam.Score.GetValueOrDefault(),
            exam.PassingScore,
            exam.Passed.GetValueOrDefault(),
            correctAnswers,
            exam.TotalQuestions,
            exam.AttemptNumber,
            exam.Passed == true ? "Congratulations! You passed the exam." : "Unfortunately, you did not pass. Please review the material and try again.");
    }

    /// <summary>
    /// Records caller-supplied scenario outcomes: the passed count and elapsed time go to the exam,
    /// which computes Score and Passed, and a pass is copied to the certificate. The exam status is
    /// not checked here, unlike the written flow.
    /// </summary>
    public async Task<ExamResult> RecordPracticalExamResultsAsync(Guid examId, List<ScenarioResult> scenarioResults, CancellationToken cancellationToken = default)
    {
        var exam = await _context.CertificationExams
            .FirstOrDefaultAsync(e => e.DeletedAt == null && e.Id == examId, cancellationToken);

        if (exam == null)
        {
            throw new InvalidOperationException("Exam not found");
        }

        // Example: 5 scenario results with 4 marked Passed gives passedScenarios = 4, which the
        // exam turns into its score.
        var passedScenarios = scenarioResults.Count(s => s.Passed);
        var timeTaken = (int)(DateTime.UtcNow - exam.StartedAt).TotalSeconds;

        exam.RecordScenarioResults(JsonSerializer.Serialize(scenarioResults), passedScenarios, timeTaken);

        // Update certificate with exam result
        var certificate = await GetCertificateByIdAsync(exam.CertificateId, cancellationToken);
        if (certificate != null)
        {
            if (exam.Passed == true)
            {
                certificate.RecordPracticalExamScore(exam.Score!.Value, true);
            }
        }

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Practical exam {ExamId} completed with score {Score}%", examId, exam.Score);

        return new ExamResult(
            examId,
            exam.Score.GetValueOrDefault(),
            exam.PassingScore,
            exam.Passed.GetValueOrDefault(),
            passedScenarios,
            exam.ScenarioCount,
            exam.AttemptNumber,
            null);
    }

    /// <summary>
    /// Includes attempts of both exam types and every status, newest start first.
    /// </summary>
    public async Task<List<CertificationExam>> GetExamHistoryAsync(Guid certificateId, CancellationToken cancellationToken = default)
    {
        return await _context.CertificationExams
            .Where(e => e.DeletedAt == null && e.CertificateId == certificateId)
            .OrderByDescending(e => e.StartedAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Abandons through the entity and saves; the attempt still counts toward the three-attempt
    /// limit in CheckExamReadinessAsync.
    /// </summary>
    public async Task AbandonExamAsync(Guid examId, CancellationToken cancellationToken = default)
    {
        var exam = await _context.CertificationExams
            .FirstOrDefaultAsync(e => e.DeletedAt == null && e.Id == examId, cancellationToken);

        if (exam == null)
        {
            throw new InvalidOperationException("Exam not found");
        }

        exam.Abandon();
        await _context.SaveChangesAsync(cancellationToken);
    }

    #endregion

    #region Certification Completion & Credentials

    /// <summary>
    /// Requires 100 percent of required modules and at least one passed written exam. It then
    /// generates a certificate number and verification code and completes the certificate with them
    /// in one save.
    /// </summary>
    public async Task<Domain.Entities.Certificate> CompleteCertificationAsync(Guid certificateId, CancellationToken cancellationToken = default)
    {
        var certificate = await _context.Certificates
            .Include(c => c.CertificationDefinition)
            .FirstOrDefaultAsync(c => c.DeletedAt == null && c.Id == certificateId, cancellationToken);

        if (certificate == null)
        {
            throw new InvalidOperationException("Certificate not found");
        }

        // Check completion requirements
        var completionPercentage = await CalculateCompletionPercentageAsync(certificateId, cancellationToken);
        // 100 is the exact result of CalculateCompletionPercentageAsync when all required modules
        // are done, or when none are required.
        if (completionPercentage < 100)
        {
            throw new InvalidOperationException($"All required modules must be completed. Current: {completionPercentage}%");
        }

        // Check written exam passed
        var writtenExam = await _context.CertificationExams
            .FirstOrDefaultAsync(e => e.DeletedAt == null &&
                                     e.CertificateId == certificateId &&
                                     e.ExamType == CertificationExamType.Written &&
                                     e.Passed == true, cancellationToken);

        if (writtenExam == null)
        {
            throw new InvalidOperationException("Written exam must be passed");
        }

        // Generate certificate number and verification code
        var (certNumber, verificationCode) = await GenerateCertificateCredentialsAsync(certificateId, cancellationToken);

        // Credentials are generated before Complete, so the count behind the sequence number is
        // taken before this certificate's CompletedAt is saved.
        certificate.Complete(certNumber, verificationCode);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Certificate {CertificateId} completed with number {CertNumber}", certificateId, certNumber);
        return certificate;
    }

    /// <summary>
    /// The number is a fixed prefix, the definition code, the current UTC year and a sequence from
    /// the count of certificates completed this year plus one. This lookup and the count do not
    /// filter on DeletedAt.
    /// </summary>
    public async Task<(string CertificateNumber, string VerificationCode)> GenerateCertificateCredentialsAsync(Guid certificateId, CancellationToken cancellationToken = default)
    {
        var certificate = await _context.Certificates
            .Include(c => c.CertificationDefinition)
            .FirstOrDefaultAsync(c => c.Id == certificateId, cancellationToken);

        if (certificate == null)
        {
            throw new InvalidOperationException("Certificate not found");
        }

        // Generate certificate number: RSP-{CODE}-{YEAR}{SEQUENCE}
        var year = DateTime.UtcNow.Year;
        // The count covers certificates of every definition, so the sequence runs across all
        // certifications within the year rather than per code.
        var existingCount = await _context.Certificates
            .CountAsync(c => c.CompletedAt != null && c.CompletedAt.Value.Year == year, cancellationToken);

        var sequence = existingCount + 1;
        // Example: with 6 certificates already completed this year the sequence is 7, formatted D4
        // as 0007 after the year; a missing definition puts XXX in place of the code, and past
        // 9999 the sequence simply grows wider.
        var certNumber = $"RSP-{certificate.CertificationDefinition?.Code ?? "XXX"}-{year}{sequence:D4}";

        // Generate verification code (alphanumeric, 8 chars)
        var verificationCode = GenerateVerificationCode();

        return (certNumber, verificationCode);
    }

    #endregion

    #region Tiers & Advancement

    /// <summary>
    /// Applies a played session's hours and outcome to the certificate through the entity, which
    /// owns any tier promotion. The tier is compared before and after to report whether it changed.
    /// </summary>
    public async Task<TierProgressResult> TrackSessionAsync(Guid certificateId, decimal hoursPlayed, bool successful, CancellationToken cancellationToken = default)
    {
        var certificate = await _context.Certificates
            .Include(c => c.CertificationDefinition)
            .FirstOrDefaultAsync(c => c.DeletedAt == null && c.Id == certificateId, cancellationToken);

        if (certificate == null)
        {
            throw new InvalidOperationException("Certificate not found");
        }

        var previousTier = certificate.Tier;

        certificate.TrackSession(hoursPlayed, successful);
        await _context.SaveChangesAsync(cancellationToken);

        // The previous tier is returned only when it changed, so a null there means no
        // advancement.
        var tierChanged = certificate.Tier != previousTier;
        if (tierChanged)
        {
            _logger.LogInformation("Certificate {CertificateId} advanced from {OldTier} to {NewTier}",
                certificateId, previousTier, certificate.Tier);
        }

        return new TierProgressResult(
            certificate.Tier,
            tierChanged ? previousTier : null,
            tierChanged,
            certificate.CurrentMultiplier);
    }

    /// <summary>
    /// Reports the current tier and how far the certificate is from the next one. The thresholds
    /// used here are written in this method, separately from TrackSession.
    /// </summary>
    public async Task<TierStatusResult> GetTierStatusAsync(Guid certificateId, CancellationToken cancellationToken = default)
    {
        var certificate = await _context.Certificates
            .Include(c => c.CertificationDefinition)
            .FirstOrDefaultAsync(c => c.DeletedAt == null && c.Id == certificateId, cancellationToken);

        if (certificate == null)
        {
            throw new InvalidOperationException("Certificate not found");
        }

        // Calculate progress to next tier
        decimal hoursToNextTier = 0;
        decimal successRateNeeded = 0;

        switch (certificate.Tier)
        {
            // Math.Max clamps each gap at zero. Example: Standard with 150 hours and 85 percent
            // success needs 200 - 150 = 50 more hours and 90 - 85 = 5 more points.
            case CertificationTier.Standard:
                // Next tier: Expert (200+ hours, 90%+ success)
                hoursToNextTier = Math.Max(0, 200 - certificate.TotalHoursInRole);
                successRateNeeded = Math.Max(0, 90 - certificate.SuccessRate);
                break;
            case CertificationTier.Expert:
                // Next tier: Master (500+ hours, 95%+ success)
                hoursToNextTier = Math.Max(0, 500 - certificate.TotalHoursInRole);
                successRateNeeded = Math.Max(0, 95 - certificate.SuccessRate);
                break;
            case CertificationTier.Master:
                // Already at max tier
                hoursToNextTier = 0;
                successRateNeeded = 0;
                break;
        }

        return new TierStatusResult(
            certificate.Tier,
            certificate.CurrentMultiplier,
            certificate.TotalHoursInRole,
            certificate.SuccessRate,
            certificate.TotalSessions,
            hoursToNextTier,
            successRateNeeded);
    }

    /// <summary>
    /// Returns the highest CurrentMultiplier among the user's completed certificates, optionally
    /// limited to one definition code, which is upper-cased before comparison. With no match the
    /// neutral multiplier 1.0 is returned.
    /// </summary>
    public async Task<decimal> GetUserMultiplierAsync(Guid userId, string? roleCode = null, CancellationToken cancellationToken = default)
    {
        var query = _context.Certificates
            .Include(c => c.CertificationDefinition)
            .Where(c => c.DeletedAt == null && c.UserId == userId && c.Status == CertificateStatus.Completed);

        if (!string.IsNullOrEmpty(roleCode))
        {
            query = query.Where(c => c.CertificationDefinition.Code == roleCode.ToUpperInvariant());
        }

        var maxMultiplier = await query
            .OrderByDescending(c => c.CurrentMultiplier)
            .FirstOrDefaultAsync(cancellationToken);

        return maxMultiplier?.CurrentMultiplier ?? 1.0m;
    }

    #endregion

    #region Exam Questions

    /// <summary>
    /// Draws questions of one exam type for a definition in a 1:2:1 split of easy, medium and
    /// hard-or-expert, tops up from any difficulty when short, then shuffles. The result can still
    /// hold fewer than count questions when the bank is small.
    /// </summary>
    public async Task<List<CertificationQuestionBank>> GetExamQuestionsAsync(Guid certificationDefinitionId, CertificationExamType examType, int count, CancellationToken cancellationToken = default)
    {
        var questionExamType = examType == CertificationExamType.Written ? QuestionExamType.Written : QuestionExamType.Practical;

        // Try to get a balanced mix of difficulty levels
        var easyCount = count / 4;
        // Integer division sets the split. Example: count 10 gives easy 10 / 4 = 2, medium 10 / 2
        // = 5, hard 10 - 2 - 5 = 3. Count 1 gives 0, 0 and 1.
        var mediumCount = count / 2;
        var hardCount = count - easyCount - mediumCount;

        var allQuestions = new List<CertificationQuestionBank>();

        // Get easy questions
        var easy = await _context.CertificationQuestionBanks
            .Where(q => q.DeletedAt == null &&
                       q.IsActive &&
                       q.CertificationDefinitionId == certificationDefinitionId &&
                       q.ExamType == questionExamType &&
                       q.Difficulty == QuestionDifficulty.Easy)
            .OrderBy(q => Guid.NewGuid()) // Random order
            .Take(easyCount)
            .ToListAsync(cancellationToken);

        // Get medium questions
        var medium = await _context.CertificationQuestionBanks
            .Where(q => q.DeletedAt == null &&
                       q.IsActive &&
                       q.CertificationDefinitionId == certificationDefinitionId &&
                       q.ExamType == questionExamType &&
                       q.Difficulty == QuestionDifficulty.Medium)
            .OrderBy(q => Guid.NewGuid())
            .Take(mediumCount)
            .ToListAsync(cancellationToken);

        // Get hard questions
        var hard = await _context.CertificationQuestionBanks
            .Where(q => q.DeletedAt == null &&
                       q.IsActive &&
                       q.CertificationDefinitionId == certificationDefinitionId &&
                       q.ExamType == questionExamType &&
                       (q.Difficulty == QuestionDifficulty.Hard || q.Difficulty == QuestionDifficulty.Expert))
            .OrderBy(q => Guid.NewGuid())
            .Take(hardCount)
            .ToListAsync(cancellationToken);

        // Each difficulty query is bounded by its own share, so a shortage in one difficulty is
        // not moved to another until the top-up below.
        allQuestions.AddRange(easy);
        allQuestions.AddRange(medium);
        allQuestions.AddRange(hard);

        // If we don't have enough, get random from any difficulty
        if (allQuestions.Count < count)
        {
            // Excluding ids already picked keeps the top-up from adding duplicates, since it
            // queries every difficulty again.
            var existingIds = allQuestions.Select(q => q.Id).ToList();
            var additional = await _context.CertificationQuestionBanks
                .Where(q => q.DeletedAt == null &&
                           q.IsActive &&
                           q.CertificationDefinitionId == certificationDefinitionId &&
                           q.ExamType == questionExamType &&
                           !existingIds.Contains(q.Id))
                .OrderBy(q => Guid.NewGuid())
                .Take(count - allQuestions.Count)
                .ToListAsync(cancellationToken);

            allQuestions.AddRange(additional);
        }

        // Shuffle final list
        return allQuestions.OrderBy(q => Guid.NewGuid()).ToList();
    }

    /// <summary>
    /// Returns every active knowledge-check question of the module in a random order; there is no
    /// limit, so SubmitKnowledgeCheckAsync scores against the whole set.
    /// </summary>
    public async Task<List<CertificationQuestionBank>> GetKnowledgeCheckQuestionsAsync(Guid moduleId, CancellationToken cancellationToken = default)
    {
        return await _context.CertificationQuestionBanks
            .Where(q => q.DeletedAt == null &&
                       q.IsActive &&
                       q.ModuleId == moduleId &&
                       q.ExamType == QuestionExamType.KnowledgeCheck)
            .OrderBy(q => Guid.NewGuid())
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Updates a question's usage statistics through the entity and saves at once. An unknown id is
    /// ignored. Both callers pass 0 for the time, and each call is a separate save.
    /// </summary>
    public async Task RecordQuestionUsageAsync(Guid questionId, bool answeredCorrectly, decimal timeSeconds, CancellationToken cancellationToken = default)
    {
        var question = await _context.CertificationQuestionBanks
            .FirstOrDefaultAsync(q => q.Id == questionId, cancellationToken);

        if (question != null)
        {
            question.RecordUsage(answeredCorrectly, timeSeconds);
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    #endregion

    #region Leaderboard & Statistics

    /// <summary>
    /// Ranks completed certificates by tier, then overall score, then hours, optionally filtered by
    /// definition and minimum tier, and keeps at most limit rows.
    /// </summary>
    public async Task<List<CertificationLeaderboardEntry>> GetLeaderboardAsync(Guid? certificationDefinitionId = null, CertificationTier? minimumTier = null, int limit = 100, CancellationToken cancellationToken = default)
    {
        var query = _context.Certificates
            .Include(c => c.User)
            .Include(c => c.CertificationDefinition)
            .Where(c => c.DeletedAt == null && c.Status == CertificateStatus.Completed);

        if (certificationDefinitionId.HasValue)
        {
            query = query.Where(c => c.CertificationDefinitionId == certificationDefinitionId.Value);
        }

        if (minimumTier.HasValue)
        {
            query = query.Where(c => c.Tier >= minimumTier.Value);
        }

        var certificates = await query
            .OrderByDescending(c => c.Tier)
            .ThenByDescending(c => c.OverallScore)
            .ThenByDescending(c => c.TotalHoursInRole)
            .Take(limit)
            .ToListAsync(cancellationToken);

        // Rank is position in the ordered list plus one, so tied certificates still get different
        // ranks. The fourth argument is always null, and missing values fall back to Unknown,
        // empty strings, 0 or DateTime.MinValue.
        return certificates.Select((c, index) => new CertificationLeaderboardEntry(
            index + 1,
            c.UserId,
            c.User?.UserName ?? "Unknown",
            null,
            c.CertificationDefinition?.Code ?? "",
            c.CertificationDefinition?.Name ?? "",
            c.Tier,
            c.OverallScore ?? 0,
            c.TotalHoursInRole,
            c.CompletedAt ?? DateTime.MinValue)).ToList();
    }

    /// <summary>
    /// Builds one summary from all of the user's non-deleted certificates; counts, hours, score and
    /// multiplier use completed ones, except the total and in-progress counts.
    /// </summary>
    public async Task<UserCertificationStats> GetUserStatsAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var certificates = await _context.Certificates
            .Include(c => c.CertificationDefinition)
            .Where(c => c.DeletedAt == null && c.UserId == userId)
            .ToListAsync(cancellationToken);

        // Guards below use 0 average score and 1.0 multiplier when nothing is completed, because
        // Average and Max throw on empty sequences. The average score treats a missing
        // OverallScore as 0.
        var completed = certificates.Where(c => c.Status == CertificateStatus.Completed).ToList();

        return new UserCertificationStats(
            certificates.Count,
            completed.Count,
            certificates.Count(c => c.Status == CertificateStatus.InProgress),
            completed.Count(c => c.Tier == CertificationTier.Master),
            completed.Count(c => c.Tier == CertificationTier.Expert),
            completed.Sum(c => c.TotalHoursInRole),
            completed.Count > 0 ? completed.Average(c => c.OverallScore ?? 0) : 0,
            completed.Count > 0 ? completed.Max(c => c.CurrentMultiplier) : 1.0m,
            completed.Select(c => c.CertificationDefinition?.Code ?? "")
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct()
                .ToList());
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// CorrectAnswerJson is read as a JSON object whose values come back as JsonElement. Any
    /// exception, including bad JSON, a non-string array element or a null user answer for a
    /// multiple-select question, yields false rather than propagating.
    /// </summary>
    private bool CheckAnswer(CertificationQuestionBank question, string userAnswer)
    {
        try
        {
            var correctAnswer = JsonSerializer.Deserialize<Dictionary<string, object>>(question.CorrectAnswerJson);
            if (correctAnswer == null) return false;

            // Single-answer types compare the answer key without regard to case. Multiple-select
            // compares sets, ignoring order, case, spaces and duplicates. Example: correct answers
            // A and C with user input "c, a" match. Any other question type scores as wrong.
            return question.QuestionType switch
            {
                QuestionType.MultipleChoice or QuestionType.TrueFalse =>
                    correctAnswer.TryGetValue("answer", out var ans) && ans?.ToString()?.Equals(userAnswer, StringComparison.OrdinalIgnoreCase) == true,
                QuestionType.MultipleSelect =>
                    correctAnswer.TryGetValue("answers", out var answersObj) && answersObj is JsonElement arr &&
                    arr.EnumerateArray().Select(a => a.GetString()?.ToLowerInvariant()).ToHashSet().SetEquals(
                        userAnswer.Split(',').Select(a => a.Trim().ToLowerInvariant()).ToHashSet()),
                _ => false
            };
        }
        catch
        {
            // Swallowing the exception makes a malformed question count as wrong for the user
            // instead of failing the whole submission.
            return false;
        }
    }

    /// <summary>
    /// Eight positions are filled independently from a 32-character alphabet using the
    /// cryptographic random number generator, giving 32^8 possible codes.
    /// </summary>
    private string GenerateVerificationCode()
    {
        // Generate 8-character alphanumeric code (excluding confusing characters)
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Enumerable.Repeat yields the alphabet eight times so each Select call picks one
        // character from it.
        return new string(Enumerable.Repeat(chars, 8)
            .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
    }

    /// <summary>
    /// Builds five placeholder scenarios whose ids embed the certification code and a three-digit
    /// index. Example: index 2 gives the suffix 002.
    /// </summary>
    private string GeneratePracticalScenarios(string certificationCode)
    {
        // Default scenarios for practical exam
        var scenarios = new List<object>();

        for (int i = 1; i <= 5; i++)
        {
            scenarios.Add(new
            {
                Id = $"SCENARIO-{certificationCode}-{i:D3}",
                Name = $"Scenario {i}",
                Description = $"Practical scenario {i} for {certificationCode} certification",
            });
        }

        return JsonSerializer.Serialize(scenarios);
    }

    /// <summary>
    /// Shape used to read back the question snapshot written by StartWrittenExamAsync; only Id is
    /// used when scoring, and the defaults cover fields absent from the JSON.
    /// </summary>
    private class ExamQuestionData
    {
        public Guid Id { get; set; }
        public string QuestionText { get; set; } = "";
        public QuestionType QuestionType { get; set; }
        public string OptionsJson { get; set; } = "[]";
        public string? ImageUrl { get; set; }
        public int Points { get; set; }
    }

    #endregion
}
