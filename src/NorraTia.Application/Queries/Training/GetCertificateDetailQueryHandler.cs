/*
 * Returns the detail view of one certificate, but only to the user who owns it. HandleAsync checks
 * the id and loads the certificate with its definition, holder and module progress, skipping
 * soft-deleted rows. It then compares the caller's user id with the owner's. If they match, it
 * loads the definition's non-deleted modules in sequence order and pairs each with its progress
 * record. Each failure, including a thrown exception, comes back as a result with Success false
 * and a message rather than as an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Handler for GetCertificateDetailQuery.
/// </summary>
public class GetCertificateDetailQueryHandler
    : IQueryHandler<GetCertificateDetailQuery, GetCertificateDetailResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetCertificateDetailQueryHandler> _logger;

    public GetCertificateDetailQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetCertificateDetailQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// The cancellation token is passed to both database reads, so cancelling stops the certificate
    /// load or the module load.
    /// </summary>
    public async Task<GetCertificateDetailResult> HandleAsync(
        GetCertificateDetailQuery query,
        CancellationToken cancellationToken = default)
    {
        // Exceptions from the database reads or from ToDictionary are caught below and turned into
        // a generic failure result. For example, two non-deleted progress rows with the same
        // ModuleId would make ToDictionary throw.
        try
        {
            // Validate query
            if (query.CertificateId == Guid.Empty)
            {
                return new GetCertificateDetailResult
                {
                    Success = false,
                    ErrorMessage = "Certificate ID is required"
                };
            }

            // Load certificate with all related data
            var certificate = await _context.Certificates
                .Include(c => c.CertificationDefinition)
                .Include(c => c.User)
                .Include(c => c.ModuleProgress)
                .FirstOrDefaultAsync(c => c.Id == query.CertificateId && c.DeletedAt == null, cancellationToken);

            // Certificates with DeletedAt set are filtered out in the query, so a soft-deleted
            // certificate is reported as not found.
            if (certificate == null)
            {
                return new GetCertificateDetailResult
                {
                    Success = false,
                    ErrorMessage = "Certificate not found"
                };
            }

            // Get current user ID
            var userId = _currentUserService.UserId;

            // Verify ownership - users can only view their own certificates
            if (certificate.UserId != userId)
            {
                // Access is denied before any module data is read. Because this message differs
                // from the not-found one, a caller can tell that the certificate exists but
                // belongs to someone else.
                return new GetCertificateDetailResult
                {
                    Success = false,
                    ErrorMessage = "You do not have access to this certificate"
                };
            }

            // Get all modules for this certification
            var modules = await _context.CertificationModules
                .Where(m => m.CertificationDefinitionId == certificate.CertificationDefinitionId
                         && m.DeletedAt == null)
                .OrderBy(m => m.SequenceOrder)
                .Select(m => new
                {
                    Id = m.Id,
                    Title = m.Title,
                    SequenceOrder = m.SequenceOrder
                })
                .ToListAsync(cancellationToken);

            // Get module progress records for this certificate
            var moduleProgressMap = certificate.ModuleProgress
                .Where(mp => mp.DeletedAt == null)
                .ToDictionary(mp => mp.ModuleId);

            // Build module progress summaries
            var moduleSummaries = modules.Select(m =>
            {
                // A module with no progress record leaves progress null. Its summary then shows 0
                // percent, not completed, and a null score and date. For example, with three
                // modules and progress only for the first, two entries show 0.
                moduleProgressMap.TryGetValue(m.Id, out var progress);
                // The output follows the module list, not the progress records, so a progress
                // record whose ModuleId is not among the loaded modules is dropped. Completion is
                // judged by CompletedAt being set, not by CompletionPercent reaching 100.
                return new ModuleProgressSummary
                {
                    ModuleId = m.Id,
                    Title = m.Title,
                    OrderIndex = m.SequenceOrder,
                    CompletionPercent = progress?.VideoCompletionPercent ?? 0,
                    IsCompleted = progress?.CompletedAt != null,
                    KnowledgeCheckScore = progress?.KnowledgeCheckScore,
                    CompletedAt = progress?.CompletedAt
                };
            }).ToList();

            // Get holder name
            var holderName = certificate.User != null 
                ? $"{certificate.User.FirstName} {certificate.User.LastName}".Trim() 
                : "Unknown";

            // The holder name is trimmed so that an empty first or last name leaves no stray
            // space. For example, "Ana" with an empty last name gives "Ana". Status and Tier are
            // returned as their enum member names.
            return new GetCertificateDetailResult
            {
                Success = true,
                CertificateId = certificate.Id,
                CertificationName = certificate.CertificationDefinition?.Name ?? "Unknown",
                CertificationCode = certificate.CertificationDefinition?.Code ?? "Unknown",
                CertificateNumber = certificate.CertificateNumber,
                VerificationCode = certificate.VerificationCode,
                Status = certificate.Status.ToString(),
                Tier = certificate.Tier.ToString(),
                CurrentMultiplier = certificate.CurrentMultiplier,
                HolderName = holderName,
                EnrolledAt = certificate.EnrolledAt,
                CompletedAt = certificate.CompletedAt,
                ExpiresAt = certificate.ExpiresAt,
                WrittenExamScore = certificate.WrittenExamScore,
                PracticalExamScore = certificate.PracticalExamScore,
                OverallScore = certificate.OverallScore,
                ExamAttempts = certificate.ExamAttempts,
                TotalHoursInRole = certificate.TotalHoursInRole,
                SuccessRate = certificate.SuccessRate,
                TotalSessions = certificate.TotalSessions,
                Specialization = certificate.Specialization,
                CertificatePdfUrl = certificate.CertificatePdfUrl,
                Modules = moduleSummaries
            };
        }
        catch (Exception ex)
        {
            // The certificate id is logged as a structured property. The exception details stay in
            // the log, and the caller gets only a fixed message.
            _logger.LogError(ex, "Error getting certificate detail for {CertificateId}", query.CertificateId);
            return new GetCertificateDetailResult
            {
                Success = false,
                ErrorMessage = "Failed to get certificate details"
            };
        }
    }
}
