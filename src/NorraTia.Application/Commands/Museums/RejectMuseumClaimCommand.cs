/*
 * Rejects a museum claim on an admin's behalf. The claim is looked up by id, skipping soft-deleted
 * rows, and only a Pending claim can be rejected. The rejection, with the admin id and notes, is
 * saved before the log entry is written.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Museums;

/// <summary>Admin rejects a museum claim with optional notes.</summary>
public class RejectMuseumClaimCommand : ICommand<Result<bool>>
{
    public Guid ClaimId { get; set; }
    public Guid AdminUserId { get; set; }
    public string? Notes { get; set; }
}

public class RejectMuseumClaimCommandHandler : ICommandHandler<RejectMuseumClaimCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RejectMuseumClaimCommandHandler> _logger;

    public RejectMuseumClaimCommandHandler(
        IApplicationDbContext context,
        ILogger<RejectMuseumClaimCommandHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<bool>> HandleAsync(RejectMuseumClaimCommand command, CancellationToken cancellationToken)
    {
        var claim = await _context.MuseumClaims.FirstOrDefaultAsync(
            c => c.Id == command.ClaimId && c.DeletedAt == null, cancellationToken);

        if (claim is null)
            return Result<bool>.Failure("Claim not found.");

        // A claim that is already approved or rejected yields a Failure naming its current status,
        // so an earlier decision is not overwritten.
        if (claim.Status != MuseumClaimStatus.Pending)
            return Result<bool>.Failure($"Claim is already {claim.Status}.");

        // Unlike approval, rejection neither creates nor removes any membership; only the claim
        // itself changes.
        claim.Reject(command.AdminUserId, command.Notes);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Museum claim {ClaimId} rejected by admin {AdminId}", claim.Id, command.AdminUserId);

        return Result<bool>.Success(true);
    }
}
