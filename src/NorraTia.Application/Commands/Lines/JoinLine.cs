/*
 * Adds a user to a Line or brings back a membership they left. The non-deleted Line must exist and
 * be active. An existing non-deleted membership that is Active, Pending or Banned refuses the
 * request, while Left is reactivated. Otherwise a new Member membership is created, marked Pending
 * when the Line requires approval. The member count rises only when the membership becomes Active
 * at once, and exceptions are logged and turned into a generic failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Lines;

/// <summary>
/// Command to join a Line
/// </summary>
public class JoinLineCommand : ICommand<JoinLineResult>
{
    public Guid LineId { get; set; }
    public Guid UserId { get; set; }
}

/// <summary>
/// Result for JoinLineCommand
/// </summary>
public class JoinLineResult
{
    public bool Success { get; set; }
    public Guid MembershipId { get; set; }
    /// <summary>
    /// "Pending" or "Active" on success; null on failure results.
    /// </summary>
    public string Status { get; set; } = null!;
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Echoes the Line's RequiresApproval flag so the caller can tell a pending request from an
    /// immediate join.
    /// </summary>
    public bool RequiresApproval { get; set; }
}

/// <summary>
/// Handler for JoinLineCommand
/// </summary>
public class JoinLineCommandHandler : ICommandHandler<JoinLineCommand, JoinLineResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<JoinLineCommandHandler> _logger;

    public JoinLineCommandHandler(
        IApplicationDbContext context,
        ILogger<JoinLineCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<JoinLineResult> HandleAsync(
        JoinLineCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if Line exists
            var line = await _context.Lines
                .Where(l => l.DeletedAt == null)
                .FirstOrDefaultAsync(l => l.Id == command.LineId, cancellationToken);

            if (line == null)
            {
                return new JoinLineResult
                {
                    Success = false,
                    ErrorMessage = "Line not found"
                };
            }

            if (!line.IsActive)
            {
                return new JoinLineResult
                {
                    Success = false,
                    ErrorMessage = "This Line is not currently active"
                };
            }

            // Check if already a member
            var existingMembership = await _context.LineMemberships
                .Where(lm => lm.DeletedAt == null)
                .FirstOrDefaultAsync(lm => lm.LineId == command.LineId && lm.UserId == command.UserId, cancellationToken);

            // A membership whose status is none of the four checked values falls through to the
            // new-membership path below.
            if (existingMembership != null)
            {
                // If they left, allow rejoining by updating existing membership
                if (existingMembership.Status == "Active")
                {
                    return new JoinLineResult
                    {
                        Success = false,
                        ErrorMessage = "You are already a member of this Line"
                    };
                }

                if (existingMembership.Status == "Pending")
                {
                    return new JoinLineResult
                    {
                        Success = false,
                        ErrorMessage = "Your membership request is pending approval"
                    };
                }

                if (existingMembership.Status == "Banned")
                {
                    return new JoinLineResult
                    {
                        Success = false,
                        ErrorMessage = "You are banned from this Line"
                    };
                }

                // Rejoin (status is "Left")
                if (existingMembership.Status == "Left")
                {
                    // Whatever role the user held before leaving, a rejoin resets it to Member.
                    existingMembership.UpdateRole("Member");
                    // Approve only acts on Pending, so the Left membership is marked Pending first.
                    existingMembership.MarkPending();
                    // Without approval the membership goes Pending to Active and is counted; with
                    // approval it stays Pending and the count is left unchanged.
                    if (!line.RequiresApproval)
                    {
                        existingMembership.Approve(); // Directly to active again
                        line.IncrementMemberCount();
                    }
                    await _context.SaveChangesAsync(cancellationToken);

                    _logger.LogInformation(
                        "User rejoined Line. LineId: {LineId}, UserId: {UserId}",
                        command.LineId, command.UserId);

                    // Status is derived from RequiresApproval, which matches the branch taken
                    // above.
                    return new JoinLineResult
                    {
                        Success = true,
                        MembershipId = existingMembership.Id,
                        Status = line.RequiresApproval ? "Pending" : "Active",
                        RequiresApproval = line.RequiresApproval
                    };
                }
            }

            // Create new membership
            var status = line.RequiresApproval ? "Pending" : "Active";
            // The Status reported in the result comes from RequiresApproval rather than being read
            // back from this membership.
            var membership = LineMembership.Create(
                command.LineId,
                command.UserId,
                "Member");

            if (line.RequiresApproval)
            {
                membership.MarkPending();
            }

            await _context.LineMemberships.AddAsync(membership, cancellationToken);

            // Increment member count if approved (not pending approval)
            if (!line.RequiresApproval)
            {
                // Pending members are not counted, so a Line requiring approval keeps its count
                // until an approval happens elsewhere.
                line.IncrementMemberCount();
            }

            // The new membership and the updated count are saved together.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User joined Line. LineId: {LineId}, UserId: {UserId}, Status: {Status}",
                command.LineId, command.UserId, status);

            return new JoinLineResult
            {
                Success = true,
                MembershipId = membership.Id,
                Status = status,
                RequiresApproval = line.RequiresApproval
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error joining Line. LineId: {LineId}, UserId: {UserId}",
                command.LineId, command.UserId);

            return new JoinLineResult
            {
                Success = false,
                ErrorMessage = "An error occurred while joining the Line. Please try again."
            };
        }
    }
}
