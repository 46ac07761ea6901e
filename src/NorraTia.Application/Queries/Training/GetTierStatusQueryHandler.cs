/*
 * Looks up the tier standing of one certificate through the certification service and copies its
 * figures into a flat result that callers read through the Success flag instead of exceptions. An
 * empty certificate ID is rejected before the service is called. Any exception from the lookup is
 * logged with the certificate ID and turned into a failure result.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
namespace NorraTia.Application.Queries.Training;

/// <summary>
/// An error result still carries the defaults, tier "Certified" and multiplier 1.0, so callers must
/// check Success before they trust any figure.
/// </summary>
public class GetTierStatusResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string CurrentTier { get; set; } = "Certified";
    public decimal CurrentMultiplier { get; set; } = 1.0m;
    public decimal TotalHours { get; set; }
    public decimal SuccessRate { get; set; }
    public int TotalSessions { get; set; }
    public decimal HoursToNextTier { get; set; }
    public decimal SuccessRateToNextTier { get; set; }
}

public class GetTierStatusQueryHandler : IQueryHandler<GetTierStatusQuery, GetTierStatusResult>
{
    private readonly ICertificationService _certificationService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetTierStatusQueryHandler> _logger;

    public GetTierStatusQueryHandler(
        ICertificationService certificationService,
        ICurrentUserService currentUserService,
        ILogger<GetTierStatusQueryHandler> logger)
    {
        _certificationService = certificationService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<GetTierStatusResult> HandleAsync(
        GetTierStatusQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Guid.Empty stands for a missing ID here, so the service is never asked about it.
            if (query.CertificateId == Guid.Empty)
            {
                return new GetTierStatusResult
                {
                    Success = false,
                    ErrorMessage = "Certificate ID is required"
                };
            }

            var tierStatus = await _certificationService.GetTierStatusAsync(
                query.CertificateId,
                cancellationToken);

            return new GetTierStatusResult
            {
                Success = true,
                CurrentTier = tierStatus.CurrentTier.ToString(),
                CurrentMultiplier = tierStatus.CurrentMultiplier,
                TotalHours = tierStatus.TotalHours,
                SuccessRate = tierStatus.SuccessRate,
                TotalSessions = tierStatus.TotalSessions,
                HoursToNextTier = tierStatus.HoursToNextTier,
                SuccessRateToNextTier = tierStatus.SuccessRateToNextTier
            };
        }
        catch (Exception ex)
        {
            // This catch also takes OperationCanceledException, so a cancelled request comes back
            // as a "Failed to get tier status" result instead of a thrown cancellation.
            _logger.LogError(ex, "Error getting tier status for certificate {CertificateId}", query.CertificateId);
            return new GetTierStatusResult
            {
                Success = false,
                ErrorMessage = "Failed to get tier status"
            };
        }
    }
}
