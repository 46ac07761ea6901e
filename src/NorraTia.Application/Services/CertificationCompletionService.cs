/*
 * Decides whether a certificate has met its completion requirements and, when it has, awards it.
 * CheckRequirementsAsync and TryAutoCompleteAsync load the certificate the same way and hand it to
 * BuildRequirementsStatus, which gathers one message per unmet requirement. TryAutoCompleteAsync
 * moves on to AwardCertificateAsync only for a Pending certificate with no messages. The award
 * assigns a sequential certificate number and a random verification code, saves, awards XP and
 * achievements, then tries to attach a PDF. A PDF failure is logged and the award stands, while an
 * exception earlier in the award becomes an unawarded result rather than propagating.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

public class CertificationCompletionService : ICertificationCompletionService
{
    private readonly IApplicationDbContext _context;
    private readonly ITrainingGamificationService _gamificationService;
    private readonly ICertificatePdfService _certificatePdfService;
    private readonly ILogger<CertificationCompletionService> _logger;

    /// <summary>
    /// GenerateVerificationCode draws from these 31 characters, which leave out I, L, O, 0 and 1.
    /// </summary>
    private const string VerificationCodeChars = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public CertificationCompletionService(
        IApplicationDbContext context,
        ITrainingGamificationService gamificationService,
        ICertificatePdfService certificatePdfService,
        ILogger<CertificationCompletionService> logger)
    {
        _context = context;
        _gamificationService = gamificationService;
        _certificatePdfService = certificatePdfService;
        _logger = logger;
    }

    public async Task<CertificationRequirementsStatus> CheckRequirementsAsync(
        Guid certificateId, CancellationToken cancellationToken = default)
    {
        // The filtered ThenInclude leaves definition.Modules holding only required, active,
        // undeleted modules, and BuildRequirementsStatus takes its module total from that list.
        // Exams and ModuleProgress load unfiltered, so deleted rows are excluded later in
        // BuildRequirementsStatus.
        var certificate = await _context.Certificates
            .Include(c => c.CertificationDefinition)
                .ThenInclude(d => d.Modules.Where(m => m.IsRequired && m.IsActive && m.DeletedAt == null))
            .Include(c => c.Exams)
            .Include(c => c.ModuleProgress)
            .FirstOrDefaultAsync(c => c.Id == certificateId && c.DeletedAt == null, cancellationToken);

        if (certificate == null)
        {
            // A missing or soft-deleted certificate is reported through the status object rather
            // than an exception, with one message and AllRequirementsMet left unset.
            return new CertificationRequirementsStatus
            {
                CertificateId = certificateId,
                MissingRequirements = new List<string> { "Certificate not found" }
            };
        }

        return BuildRequirementsStatus(certificate);
    }

    public async Task<AutoCompleteResult?> TryAutoCompleteAsync(
        Guid certificateId, CancellationToken cancellationToken = default)
    {
        // TryAutoCompleteAsync needs the same graph as CheckRequirementsAsync, and the award step
        // also reads the definition's Code and Name from it.
        var certificate = await _context.Certificates
            .Include(c => c.CertificationDefinition)
                .ThenInclude(d => d.Modules.Where(m => m.IsRequired && m.IsActive && m.DeletedAt == null))
            .Include(c => c.Exams)
            .Include(c => c.ModuleProgress)
            .FirstOrDefaultAsync(c => c.Id == certificateId && c.DeletedAt == null, cancellationToken);

        if (certificate == null) return null;
        // Any status other than Pending returns null, the same result as not found or unmet
        // requirements, so callers cannot tell these cases apart by the return value.
        if (certificate.Status != CertificateStatus.Pending) return null;

        var status = BuildRequirementsStatus(certificate);
        if (!status.AllRequirementsMet)
        {
            _logger.LogDebug(
                "Auto-completion check for certificate {CertificateId}: requirements not met. Missing: {Missing}",
                certificateId, string.Join(", ", status.MissingRequirements));
            return null;
        }

        return await AwardCertificateAsync(certificate, cancellationToken);
    }

    /// <summary>
    /// Each failed check appends one message, and AllRequirementsMet is derived at the end from
    /// whether the list is still empty, so a new check only has to add its message.
    /// </summary>
    private static CertificationRequirementsStatus BuildRequirementsStatus(Certificate certificate)
    {
        var definition = certificate.CertificationDefinition;
        var status = new CertificationRequirementsStatus
        {
            CertificateId = certificate.Id,
            IsUniversity = definition.Category == CertificationCategory.University
        };

        // Written exam
        status.WrittenExamPassed = certificate.Exams.Any(e =>
            e.ExamType == CertificationExamType.Written &&
            e.Status == CertificationExamStatus.Completed &&
            e.Passed == true &&
            e.DeletedAt == null);

        if (!status.WrittenExamPassed)
            status.MissingRequirements.Add("Written exam not passed");

        // Practical exam
        status.PracticalExamPassed = certificate.Exams.Any(e =>
            e.ExamType == CertificationExamType.Practical &&
            e.Status == CertificationExamStatus.Completed &&
            e.Passed == true &&
            e.DeletedAt == null);

        if (!status.PracticalExamPassed)
            status.MissingRequirements.Add("Practical exam not passed");

        // Training modules
        status.TotalModules = definition.Modules.Count;
        var requiredModuleIds = definition.Modules.Select(m => m.Id).ToHashSet();
        // Distinct stops repeated completion rows from inflating the count, and rows for modules
        // outside the filtered list are ignored. For example, with required modules A, B and C and
        // completed rows for A, A, B and an optional X, the count is 2 and the message reads
        // (2/3).
        status.CompletedModules = certificate.ModuleProgress
            .Where(mp => mp.Status == ModuleProgressStatus.Completed && mp.DeletedAt == null &&
                requiredModuleIds.Contains(mp.ModuleId))
            .Select(mp => mp.ModuleId)
            .Distinct()
            .Count();
        // A definition with no active required modules counts as satisfied. Only completed
        // progress rows that match a module in the filtered required list count toward the total.
        status.AllModulesCompleted = status.TotalModules == 0 || status.CompletedModules >= status.TotalModules;

        if (!status.AllModulesCompleted)
            status.MissingRequirements.Add($"All training modules not completed ({status.CompletedModules}/{status.TotalModules})");

        // University-specific
        if (status.IsUniversity)
        {
            // A null OralExamPassed counts as not passed.
            status.OralExamPassed = certificate.OralExamPassed == true;
            if (!status.OralExamPassed)
                status.MissingRequirements.Add("Oral exam not passed");

            // Any non-null grade passes except F or Fail in any letter case, so "B" passes and
            // "fail" does not. A null grade gets the separate not-graded message.
            status.CapstoneGraded = certificate.CapstoneGrade != null;
            status.CapstonePassed = status.CapstoneGraded &&
                !string.Equals(certificate.CapstoneGrade, "F", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(certificate.CapstoneGrade, "Fail", StringComparison.OrdinalIgnoreCase);

            if (!status.CapstonePassed)
                status.MissingRequirements.Add(status.CapstoneGraded ? "Capstone project not passed" : "Capstone project not graded");
        }

        status.AllRequirementsMet = status.MissingRequirements.Count == 0;
        return status;
    }

    private async Task<AutoCompleteResult> AwardCertificateAsync(Certificate certificate, CancellationToken cancellationToken)
    {
        var definition = certificate.CertificationDefinition;

        try
        {
            // The number and code are produced before Complete so both can be stored on the
            // certificate in the first save.
            var certificateNumber = await GenerateCertificateNumberAsync(definition.Code, cancellationToken);
            var verificationCode = GenerateVerificationCode(8);

            certificate.Complete(certificateNumber, verificationCode);
            // This save commits the completion before the XP calls. If the gamification service
            // then throws, the catch below returns Awarded = false even though the completed
            // certificate is already saved.
            await _context.SaveChangesAsync(cancellationToken);

            var xpResult = await _gamificationService.AwardCertificationCompletionXpAsync(
                certificate.UserId, certificate.Id, definition.Code, certificate.CurrentMultiplier, cancellationToken);

            var achievements = await _gamificationService.CheckTrainingAchievementsAsync(
                certificate.UserId, cancellationToken);

            _logger.LogInformation(
                "Auto-awarded certificate {CertificateNumber} to user {UserId} for {CertificationName}. " +
                "Overall score: {OverallScore}%, Tier: {Tier}, XP: {Xp}",
                certificateNumber, certificate.UserId, definition.Name,
                certificate.OverallScore, certificate.Tier, xpResult.TotalXp);

            // pdfUrl stays null when generation throws, and PdfGenerationQueued below reports only
            // whether a URL came back. The second save persists the PDF link separately, so losing
            // it does not undo the award.
            string? pdfUrl = null;
            try
            {
                pdfUrl = await _certificatePdfService.GenerateAndStoreCertificatePdfAsync(
                    certificate, null, cancellationToken);
                certificate.SetCertificatePdf(pdfUrl);
                await _context.SaveChangesAsync(cancellationToken);
            }
            catch (Exception pdfEx)
            {
                _logger.LogWarning(pdfEx,
                    "Failed to generate PDF for auto-awarded certificate {CertificateId}. Certificate was still awarded successfully.",
                    certificate.Id);
            }

            // CompletedAt falls back to the current UTC time if Complete left it null.
            return new AutoCompleteResult
            {
                Awarded = true,
                CertificateId = certificate.Id,
                CertificateNumber = certificateNumber,
                VerificationCode = verificationCode,
                CompletedAt = certificate.CompletedAt ?? DateTime.UtcNow,
                ExpiresAt = certificate.ExpiresAt,
                OverallScore = certificate.OverallScore,
                CertificationName = definition.Name,
                CertificationCode = definition.Code,
                Tier = certificate.Tier.ToString(),
                PointMultiplier = certificate.CurrentMultiplier,
                PdfGenerationQueued = pdfUrl != null,
                XpAwarded = xpResult.TotalXp,
                BonusXp = xpResult.BonusXp,
                XpDescription = xpResult.Reason,
                AchievementsUnlocked = achievements.Select(a => a.Name).ToList()
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error auto-awarding certificate {CertificateId} for {CertificationCode}",
                certificate.Id, definition.Code);

            // The failure result carries only the id and a generic message, and the exception
            // detail goes to the log above.
            return new AutoCompleteResult
            {
                Awarded = false,
                CertificateId = certificate.Id,
                ErrorMessage = "An error occurred during auto-completion"
            };
        }
    }

    /// <summary>
    /// The sequence restarts each UTC year and for each certification code because both are part of
    /// the prefix. The method scans the numbers of undeleted certificates that share the prefix,
    /// takes the largest numeric suffix, adds one and pads to five digits. For example,
    /// RSP-{year}-ABC-00007 and RSP-{year}-ABC-00012 yield RSP-{year}-ABC-00013, and no matches
    /// yield 00001.
    /// </summary>
    public async Task<string> GenerateCertificateNumberAsync(
        string certificationCode, CancellationToken cancellationToken = default)
    {
        var year = DateTime.UtcNow.Year;
        var prefix = $"RSP-{year}-{certificationCode}-";

        var existingNumbers = await _context.Certificates
            .Where(c => c.CertificateNumber != null && c.CertificateNumber.StartsWith(prefix) && c.DeletedAt == null)
            .Select(c => c.CertificateNumber!)
            .ToListAsync(cancellationToken);

        var maxSequence = 0;
        foreach (var number in existingNumbers)
        {
            var sequencePart = number.Substring(prefix.Length);
            // Suffixes that do not parse as an integer are skipped, so they neither fail the call
            // nor raise the maximum.
            if (int.TryParse(sequencePart, out var seq) && seq > maxSequence)
            {
                maxSequence = seq;
            }
        }

        return $"{prefix}{(maxSequence + 1):D5}";
    }

    /// <summary>
    /// Each position is chosen independently from the 31-character alphabet through
    /// RandomNumberGenerator.GetInt32, whose upper bound is exclusive, so every index stays in
    /// range. The award path asks for 8 characters, giving 31^8 possible codes, and a length of 0
    /// returns an empty string.
    /// </summary>
    public string GenerateVerificationCode(int length)
    {
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            chars[i] = VerificationCodeChars[RandomNumberGenerator.GetInt32(VerificationCodeChars.Length)];
        }
        return new string(chars);
    }
}
