/*
 * Records the end of a training session against a certificate and reports whether the user reached
 * a new tier. The handler checks the signed-in user and the input, then hands the certificate id,
 * the hours and the outcome to the certification service. It logs any tier advance and maps the
 * service's tier values to strings for the caller. Exceptions, including cancellation, come back
 * as a failure result instead of propagating.
 */
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to track session completion after a training session ends.
/// Tracks hours played and automatically evaluates tier advancement.
/// </summary>
public class TrackSessionCommand : ICommand<TrackSessionResult>
{
    public Guid CertificateId { get; set; }
    public decimal HoursPlayed { get; set; }
    public bool Successful { get; set; }
}

/// <summary>
/// Result from tracking a training session
/// </summary>
public class TrackSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? CurrentTier { get; set; }
    public string? PreviousTier { get; set; }
    public bool TierAdvanced { get; set; }
    public decimal NewMultiplier { get; set; }
}

public class TrackSessionCommandHandler : ICommandHandler<TrackSessionCommand, TrackSessionResult>
{
    private readonly ICertificationService _certificationService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<TrackSessionCommandHandler> _logger;

    public TrackSessionCommandHandler(
        ICertificationService certificationService,
        ICurrentUserService currentUserService,
        ILogger<TrackSessionCommandHandler> logger)
    {
        _certificationService = certificationService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<TrackSessionResult> HandleAsync(TrackSessionCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // Guid.Empty counts as no signed-in user. This check runs before input validation, so
            // an anonymous call reports "User not authenticated" even when the command is also
            // invalid.
            if (userId == Guid.Empty)
            {
                return new TrackSessionResult { Success = false, ErrorMessage = "User not authenticated" };
            }

            if (command.CertificateId == Guid.Empty)
            {
                return new TrackSessionResult { Success = false, ErrorMessage = "Certificate ID is required" };
            }

            // Zero and negative values are rejected, so a 0-hour session never reaches the
            // service; fractional values such as 0.5 pass.
            if (command.HoursPlayed <= 0)
            {
                return new TrackSessionResult { Success = false, ErrorMessage = "Hours played must be greater than zero" };
            }

            // Unsuccessful sessions are still forwarded, with Successful set to false. Tier
            // evaluation and the new multiplier come from the service, not from this handler.
            var result = await _certificationService.TrackSessionAsync(
                command.CertificateId,
                command.HoursPlayed,
                command.Successful,
                cancellationToken);

            // Only tier changes are logged at information level; ordinary sessions produce no log
            // entry here.
            if (result.TierAdvanced)
            {
                _logger.LogInformation(
                    "User {UserId} advanced from {PreviousTier} to {CurrentTier} for certificate {CertificateId}",
                    userId, result.PreviousTier, result.CurrentTier, command.CertificateId);
            }

            // Tiers are returned as their string names, and PreviousTier stays null when the
            // service supplies none.
            return new TrackSessionResult
            {
                Success = true,
                CurrentTier = result.CurrentTier.ToString(),
                PreviousTier = result.PreviousTier?.ToString(),
                TierAdvanced = result.TierAdvanced,
                NewMultiplier = result.NewMultiplier
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error tracking session for certificate {CertificateId}", command.CertificateId);
            return new TrackSessionResult { Success = false, ErrorMessage = "Failed to track session" };
        }
    }
}
