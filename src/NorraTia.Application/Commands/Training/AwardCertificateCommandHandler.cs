/*
 * Awards a certificate on behalf of the current user. It loads the certificate with its
 * definition, exams and module progress, then checks identity, ownership, prior award and
 * requirements. If those pass, it stamps the certificate with a generated number and verification
 * code and saves it. After that first save it asks the gamification service for completion XP and
 * newly unlocked achievements. It then tries to generate and store a PDF and save its URL in a
 * second save. Every rejection, and any exception reaching the outer catch, comes back as a result
 * object with Success false rather than a thrown error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Handler for awarding a certificate after meeting requirements.
/// </summary>
public class AwardCertificateCommandHandler : ICommandHandler<AwardCertificateCommand, AwardCertificateResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ICertificationCompletionService _completionService;
    private readonly ITrainingGamificationService _gamificationService;
    private readonly ICertificatePdfService _certificatePdfService;
    private readonly ILogger<AwardCertificateCommandHandler> _logger;

    /// <summary>
    /// All collaborators arrive by constructor injection and the handler keeps no other state, so
    /// each call works only from the command and the current user.
    /// </summary>
    public AwardCertificateCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ICertificationCompletionService completionService,
        ITrainingGamificationService gamificationService,
        ICertificatePdfService certificatePdfService,
        ILogger<AwardCertificateCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _completionService = completionService;
        _gamificationService = gamificationService;
        _certificatePdfService = certificatePdfService;
        _logger = logger;
    }

    public async Task<AwardCertificateResult> HandleAsync(
        AwardCertificateCommand command,
        CancellationToken cancellationToken = default)
    {
        // The whole flow sits in one try so that database, service or cancellation exceptions end
        // in the generic failure result at the bottom instead of propagating to the caller.
        try
        {
            var userId = _currentUserService.UserId;
            // An empty Guid from the user service is treated as no signed-in user, and the handler
            // returns before any database query.
            if (userId == Guid.Empty)
            {
                return new AwardCertificateResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            // Get the certificate
            var certificate = await _context.Certificates
                .Include(c => c.CertificationDefinition)
                .Include(c => c.Exams)
                .Include(c => c.ModuleProgress)
                .FirstOrDefaultAsync(c => c.Id == command.CertificateId && c.DeletedAt == null, cancellationToken);

            // The query above also filters out soft-deleted rows, so a certificate with DeletedAt
            // set is reported as not found, the same as an unknown id.
            if (certificate == null)
            {
                return new AwardCertificateResult
                {
                    Success = false,
                    ErrorMessage = "Certificate not found"
                };
            }

            // Either the Admin or the SuperAdmin role counts as admin. The flag both bypasses the
            // ownership check below and is required before requirement checks can be skipped.
            var isAdmin = _currentUserService.IsInRole("Admin") || _currentUserService.IsInRole("SuperAdmin");

            // Verify user owns this certificate or is admin
            if (!isAdmin && certificate.UserId != userId)
            {
                return new AwardCertificateResult
                {
                    Success = false,
                    ErrorMessage = "You do not have access to this certificate"
                };
            }

            // Check if already awarded
            if (certificate.Status == Domain.Enums.CertificateStatus.Awarded)
            {
                // Re-awarding is refused, but the existing number and verification code are
                // returned so the caller can still show them; nothing is regenerated or saved.
                return new AwardCertificateResult
                {
                    Success = false,
                    CertificateId = command.CertificateId,
                    CertificateNumber = certificate.CertificateNumber,
                    VerificationCode = certificate.VerificationCode,
                    ErrorMessage = "This certificate has already been awarded"
                };
            }

            var definition = certificate.CertificationDefinition;
            // The definition comes from the Include above, and its Code later feeds both the
            // certificate number and the XP call, so a certificate without one stops here.
            if (definition == null)
            {
                return new AwardCertificateResult
                {
                    Success = false,
                    ErrorMessage = "Certification definition not found"
                };
            }

            // Check requirements unless an admin sets skip verification
            if (!command.SkipVerification || !isAdmin)
            {
                // Verification runs unless the command asks to skip it and the caller is also an
                // admin. For example, SkipVerification true from a non-admin still runs this
                // check. A failed check returns the service's list of missing requirements.
                var status = await _completionService.CheckRequirementsAsync(command.CertificateId, cancellationToken);
                if (!status.AllRequirementsMet)
                {
                    return new AwardCertificateResult
                    {
                        Success = false,
                        CertificateId = command.CertificateId,
                        RequirementsNotMet = true,
                        MissingRequirements = status.MissingRequirements,
                        ErrorMessage = "Not all requirements have been met"
                    };
                }
            }

            // Generate certificate number
            var certificateNumber = await _completionService.GenerateCertificateNumberAsync(
                definition.Code, cancellationToken);

            // Generate verification code
            var verificationCode = _completionService.GenerateVerificationCode(8);

            // Award the certificate
            certificate.Complete(certificateNumber, verificationCode);

            // This first save commits the award before any XP or achievement work. If one of those
            // later calls throws, the outer catch reports failure even though the certificate is
            // already stored as awarded, and a retry then hits the already-awarded branch.
            await _context.SaveChangesAsync(cancellationToken);

            // Award XP for completing the certificate
            var xpResult = await _gamificationService.AwardCertificationCompletionXpAsync(
                certificate.UserId,
                certificate.Id,
                definition.Code,
                certificate.CurrentMultiplier,
                cancellationToken);

            // Check and unlock any achievements
            var unlockedAchievements = await _gamificationService.CheckTrainingAchievementsAsync(
                certificate.UserId,
                cancellationToken);

            _logger.LogInformation(
                "Awarded certificate {CertificateNumber} to user {UserId} for {CertificationName}. Overall score: {OverallScore}%, Tier: {Tier}, XP: {Xp}",
                certificateNumber,
                certificate.UserId,
                definition.Name,
                certificate.OverallScore,
                certificate.Tier,
                xpResult.TotalXp);

            // PDF generation (best-effort, not blocking)
            string? generatedPdfUrl = null;
            try
            {
                // The PDF step has its own try, so a failure here only logs a warning, and the
                // award and XP details are still returned with Success true.
                generatedPdfUrl = await _certificatePdfService.GenerateAndStoreCertificatePdfAsync(
                    certificate, options: null, cancellationToken);

                // Save the CertificatePdfUrl on the Certificate entity
                certificate.SetCertificatePdf(generatedPdfUrl!);
                await _context.SaveChangesAsync(cancellationToken);
            }
            catch (Exception pdfEx)
            {
                // Log but don't fail - certificate is already awarded.
                _logger.LogWarning(pdfEx,
                    "Failed to generate PDF for certificate {CertificateId}. Certificate was still awarded successfully.",
                    certificate.Id);
            }

            // CompletedAt falls back to the current UTC time if Complete left it unset.
            // PdfGenerationQueued is true only when the PDF service returned a non-null URL, and
            // unlocked achievements are reduced to their names.
            return new AwardCertificateResult
            {
                Success = true,
                CertificateId = certificate.Id,
                CertificateNumber = certificateNumber,
                VerificationCode = verificationCode,
                CompletedAt = certificate.CompletedAt ?? DateTime.UtcNow,
                ExpiresAt = certificate.ExpiresAt,
                WrittenExamScore = certificate.WrittenExamScore,
                PracticalExamScore = certificate.PracticalExamScore,
                OverallScore = certificate.OverallScore,
                CertificationName = definition.Name,
                CertificationCode = definition.Code,
                Tier = certificate.Tier.ToString(),
                PointMultiplier = certificate.CurrentMultiplier,
                // PDF fields
                PdfGenerationQueued = generatedPdfUrl != null,
                // Gamification fields
                XpAwarded = xpResult.TotalXp,
                BonusXp = xpResult.BonusXp,
                XpDescription = xpResult.Reason,
                AchievementsUnlocked = unlockedAchievements.Select(a => a.Name).ToList()
            };
        }
        catch (Exception ex)
        {
            // The log keeps the exception details and certificate id, while the caller gets only a
            // generic message with no certificate fields filled.
            _logger.LogError(ex, "Error awarding certificate {CertificateId}", command.CertificateId);
            return new AwardCertificateResult
            {
                Success = false,
                ErrorMessage = "An error occurred while awarding the certificate"
            };
        }
    }
}
