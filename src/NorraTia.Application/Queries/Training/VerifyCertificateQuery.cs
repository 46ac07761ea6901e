using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Query to verify a certificate by its verification code.
/// </summary>
public class VerifyCertificateQuery : IQuery<VerifyCertificateResult>
{
    /// <summary>
    /// The unique verification code printed on the certificate.
    /// </summary>
    public string VerificationCode { get; set; } = string.Empty;
}

/// <summary>
/// Result of certificate verification.
/// </summary>
public class VerifyCertificateResult
{
    /// <summary>
    /// Success reports whether the lookup ran without error; an unknown or blank code still yields
    /// Success true with IsValid false.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Whether the certificate was found and is valid.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Certificate number if found.
    /// </summary>
    public string? CertificateNumber { get; set; }

    /// <summary>
    /// Certification name.
    /// </summary>
    public string? CertificationName { get; set; }

    /// <summary>
    /// Certification code.
    /// </summary>
    public string? CertificationCode { get; set; }

    /// <summary>
    /// Holder name.
    /// </summary>
    public string? HolderName { get; set; }

    /// <summary>
    /// Tier/level of certification.
    /// </summary>
    public string? Tier { get; set; }

    /// <summary>
    /// Status of the certificate (Active, Expired, Revoked).
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// When the certification was completed.
    /// </summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// When the certificate expires.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Whether the certificate is expired.
    /// </summary>
    public bool IsExpired { get; set; }

    /// <summary>
    /// Whether the certificate has been revoked.
    /// </summary>
    public bool IsRevoked { get; set; }
}

/// <summary>
/// Handler for certificate verification queries.
/// </summary>
public class VerifyCertificateQueryHandler : IQueryHandler<VerifyCertificateQuery, VerifyCertificateResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<VerifyCertificateQueryHandler> _logger;

    public VerifyCertificateQueryHandler(
        IApplicationDbContext context,
        ILogger<VerifyCertificateQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Never throws for a lookup failure: any exception is logged and turned into a Success false
    /// result, so callers must check Success before trusting IsValid.
    /// </summary>
    public async Task<VerifyCertificateResult> HandleAsync(
        VerifyCertificateQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A blank or whitespace-only code is answered without a database query and counts as a
            // completed check, not an error.
            if (string.IsNullOrWhiteSpace(query.VerificationCode))
            {
                return new VerifyCertificateResult
                {
                    Success = true,
                    IsValid = false,
                    ErrorMessage = "Verification code is required"
                };
            }

            // The code is trimmed before matching, so surrounding spaces still find the
            // certificate. Soft-deleted certificates are excluded and read as not found.
            var certificate = await _context.Certificates
                .Include(c => c.CertificationDefinition)
                .Include(c => c.User)
                .FirstOrDefaultAsync(
                    c => c.VerificationCode == query.VerificationCode.Trim() && c.DeletedAt == null,
                    cancellationToken);

            // A missing certificate leaves every detail field null and sets no ErrorMessage.
            if (certificate == null)
            {
                return new VerifyCertificateResult
                {
                    Success = true,
                    IsValid = false
                };
            }

            // If a name part is empty, Trim removes the stray space, so "Ada " plus "" gives
            // "Ada". With no linked user at all, "Unknown" is used.
            var holderName = certificate.User != null
                ? $"{certificate.User.FirstName} {certificate.User.LastName}".Trim()
                : "Unknown";

            // IsValid only means the certificate exists; an expired or revoked one is still
            // IsValid true. Callers need IsExpired and IsRevoked to judge standing.
            return new VerifyCertificateResult
            {
                Success = true,
                IsValid = true,
                CertificateNumber = certificate.CertificateNumber,
                CertificationName = certificate.CertificationDefinition?.Name,
                CertificationCode = certificate.CertificationDefinition?.Code,
                HolderName = holderName,
                Tier = certificate.Tier.ToString(),
                Status = certificate.Status.ToString(),
                CompletedAt = certificate.CompletedAt,
                ExpiresAt = certificate.ExpiresAt,
                IsExpired = certificate.Status == CertificateStatus.Expired,
                IsRevoked = certificate.Status == CertificateStatus.Revoked
            };
        }
        catch (Exception ex)
        {
            // Logs the code as it was received, before trimming, so the log shows exactly what the
            // caller sent.
            _logger.LogError(ex, "Error verifying certificate with code {Code}", query.VerificationCode);
            return new VerifyCertificateResult
            {
                Success = false,
                IsValid = false,
                ErrorMessage = "An error occurred during verification"
            };
        }
    }
}
