/*
 * Validates and records a capstone submission for a certificate owned by the current user.
 * HandleAsync rejects a blank title or description before touching the database. It then loads the
 * certificate with its definition and exams and requires it to be undeleted, owned by the user, in
 * progress, in the University category and not yet graded, with both a passed written and a passed
 * practical exam. Only then does it call SubmitCapstone, save, and return the submission time. Any
 * exception becomes a generic failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to submit a capstone project for diploma certification.
/// Required for University diploma certifications after passing written and practical exams.
/// </summary>
public class SubmitCapstoneCommand : ICommand<SubmitCapstoneResult>
{
    /// <summary>
    /// Id of the certificate the capstone belongs to; it is echoed back in the result on success.
    /// </summary>
    public Guid CertificateId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? ProjectUrl { get; set; }
    public string? MetadataJson { get; set; }
}

public class SubmitCapstoneResult
{
    /// <summary>
    /// False for every rejected check and for a caught exception, with ErrorMessage holding the
    /// reason; CertificateId and SubmittedAt are set only when true.
    /// </summary>
    public bool Success { get; set; }
    public Guid CertificateId { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SubmitCapstoneCommandHandler : ICommandHandler<SubmitCapstoneCommand, SubmitCapstoneResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<SubmitCapstoneCommandHandler> _logger;

    public SubmitCapstoneCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<SubmitCapstoneCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// The checks run in a fixed order and the first one that fails decides the message. For
    /// example, a non-University certificate with no passed exams reports the category error, not
    /// the exam one.
    /// </summary>
    public async Task<SubmitCapstoneResult> HandleAsync(SubmitCapstoneCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            if (userId == Guid.Empty)
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "User not authenticated" };
            }

            // Validate input
            if (string.IsNullOrWhiteSpace(command.Title))
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "Capstone project title is required" };
            }

            if (string.IsNullOrWhiteSpace(command.Description))
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "Capstone project description is required" };
            }

            // Get certificate with definition and exams
            var certificate = await _context.Certificates
                .Include(c => c.CertificationDefinition)
                .Include(c => c.Exams)
                .FirstOrDefaultAsync(c => c.Id == command.CertificateId && c.DeletedAt == null, cancellationToken);

            if (certificate == null)
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "Certificate not found" };
            }

            if (certificate.UserId != userId)
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "You do not have access to this certificate" };
            }

            // Validate certificate status
            if (certificate.Status != CertificateStatus.InProgress)
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "This certification is no longer in progress" };
            }

            // Capstone is only for University diploma certifications
            if (certificate.CertificationDefinition.Category != CertificationCategory.University)
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "Capstone projects are only available for University diploma certifications" };
            }

            // Check if capstone has already been submitted/graded
            if (certificate.CapstoneGrade != null)
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "Capstone project has already been graded for this certification" };
            }

            // Validate that both written and practical exams have passed
            var hasPassedWritten = certificate.Exams.Any(e =>
                e.ExamType == CertificationExamType.Written &&
                e.Status == CertificationExamStatus.Completed &&
                e.Passed == true &&
                !e.DeletedAt.HasValue);

            if (!hasPassedWritten)
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "You must pass the written exam before submitting a capstone project" };
            }

            var hasPassedPractical = certificate.Exams.Any(e =>
                e.ExamType == CertificationExamType.Practical &&
                e.Status == CertificationExamStatus.Completed &&
                e.Passed == true &&
                !e.DeletedAt.HasValue);

            if (!hasPassedPractical)
            {
                return new SubmitCapstoneResult { Success = false, ErrorMessage = "You must pass the practical exam before submitting a capstone project" };
            }

            // Submit the capstone
            certificate.SubmitCapstone();
            // SubmitCapstone changes the certificate in memory and this save persists it; a
            // failing save reaches the catch block, and the caller gets the generic error.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Capstone project submitted for certificate {CertificateId}. Title: {Title}",
                command.CertificateId, command.Title);

            // SubmittedAt is read from the certificate after SubmitCapstone and the save.
            return new SubmitCapstoneResult
            {
                Success = true,
                CertificateId = command.CertificateId,
                SubmittedAt = certificate.CapstoneSubmittedAt
            };
        }
        catch (Exception ex)
        {
            // The exception is logged with the certificate id and not rethrown, so callers see
            // only a failed result.
            _logger.LogError(ex, "Error submitting capstone for certificate {CertificateId}", command.CertificateId);
            return new SubmitCapstoneResult
            {
                Success = false,
                ErrorMessage = "An error occurred while submitting the capstone project"
            };
        }
    }
}
