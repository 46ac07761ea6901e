using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Museums;

/// <summary>
/// Command to log or update volunteer hours
/// </summary>
public class LogVolunteerHoursCommand : ICommand<LogVolunteerHoursResult>
{
    /// <summary>
    /// Existing hours ID for updates (null for new entries)
    /// </summary>
    public Guid? VolunteerHoursId { get; set; }

    /// <summary>
    /// Volunteer membership ID
    /// </summary>
    public Guid? MembershipId { get; set; }

    /// <summary>
    /// Date of the volunteer shift
    /// </summary>
    public DateOnly ShiftDate { get; set; }

    /// <summary>
    /// Shift start time
    /// </summary>
    public TimeOnly StartTime { get; set; }

    /// <summary>
    /// Shift end time
    /// </summary>
    public TimeOnly EndTime { get; set; }

    /// <summary>
    /// Type of volunteer activity
    /// </summary>
    public string? ActivityType { get; set; }

    /// <summary>
    /// Where the shift took place
    /// </summary>
    public string? Location { get; set; }

    /// <summary>
    /// Notes about the shift
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Whether to approve existing hours (for staff use)
    /// </summary>
    public bool Approve { get; set; }

    /// <summary>
    /// Whether to reject existing hours (for staff use)
    /// </summary>
    public bool Reject { get; set; }

    /// <summary>
    /// Reason for rejection
    /// </summary>
    public string? RejectionReason { get; set; }
}

/// <summary>
/// Result of logging volunteer hours
/// </summary>
public class LogVolunteerHoursResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid VolunteerHoursId { get; set; }
    public decimal HoursLogged { get; set; }
}

/// <summary>
/// Validator for LogVolunteerHoursCommand
/// </summary>
public class LogVolunteerHoursCommandValidator : AbstractValidator<LogVolunteerHoursCommand>
{
    public LogVolunteerHoursCommandValidator()
    {
        RuleFor(x => x.MembershipId)
            .NotEmpty()
            .When(x => x.VolunteerHoursId == null)
            .WithMessage("Membership ID is required for new entries");

        RuleFor(x => x.ShiftDate)
            .NotEmpty()
            .WithMessage("Shift date is required");

        RuleFor(x => x.EndTime)
            .Must((cmd, endTime) => endTime > cmd.StartTime)
            .WithMessage("End time must be after start time");

        RuleFor(x => x.RejectionReason)
            .NotEmpty()
            .When(x => x.Reject)
            .WithMessage("Rejection reason is required");
    }
}

/// <summary>
/// Handler for LogVolunteerHoursCommand
/// </summary>
public class LogVolunteerHoursCommandHandler
    : ICommandHandler<LogVolunteerHoursCommand, LogVolunteerHoursResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<LogVolunteerHoursCommandHandler> _logger;

    public LogVolunteerHoursCommandHandler(
        IApplicationDbContext context,
        ILogger<LogVolunteerHoursCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<LogVolunteerHoursResult> HandleAsync(
        LogVolunteerHoursCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            var organizationId = _context.CurrentTenantId
                ?? throw new InvalidOperationException("No organization context");
            var currentUserId = _context.CurrentUserId
                ?? throw new InvalidOperationException("No user context");

            VolunteerHours hours;

            if (command.VolunteerHoursId.HasValue)
            {
                // Update existing entry
                hours = await _context.VolunteerHours
                    .FirstOrDefaultAsync(h => h.Id == command.VolunteerHoursId && h.OrganizationId == organizationId, cancellationToken)
                    ?? throw new InvalidOperationException("Volunteer hours entry not found");

                // Rejected hours are not in the membership's total, so approving a rejected entry
                // puts it back, rejecting takes it off once, and an edit moves the total by the change.
                var previousHours = CountedHours(hours);

                if (command.Approve)
                {
                    var approverMembershipId = await GetApproverMembershipId(organizationId, currentUserId, cancellationToken);
                    hours.Approve(approverMembershipId);
                    _logger.LogInformation("Approved volunteer hours {HoursId}", command.VolunteerHoursId);
                }
                else if (command.Reject)
                {
                    hours.Reject(command.RejectionReason);
                    _logger.LogInformation("Rejected volunteer hours {HoursId}: {Reason}",
                        command.VolunteerHoursId, command.RejectionReason);
                }
                else
                {
                    hours.Update(
                        startTime: command.StartTime,
                        endTime: command.EndTime,
                        activityType: command.ActivityType,
                        location: command.Location,
                        notes: command.Notes);
                }

                await AdjustMembershipHours(organizationId, hours.MembershipId, CountedHours(hours) - previousHours, cancellationToken);
            }
            else
            {
                // Create new entry
                var membershipId = command.MembershipId!.Value;
                var membership = await _context.OrganizationMemberships
                    .FirstOrDefaultAsync(m => m.Id == membershipId && m.OrganizationId == organizationId, cancellationToken)
                    ?? throw new InvalidOperationException("Membership not found");

                if (!membership.IsVolunteer)
                {
                    return new LogVolunteerHoursResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Only registered volunteers can log hours"
                    };
                }

                hours = VolunteerHours.Create(
                    organizationId: organizationId,
                    membershipId: membershipId,
                    shiftDate: command.ShiftDate,
                    startTime: command.StartTime,
                    endTime: command.EndTime,
                    activityType: command.ActivityType,
                    location: command.Location,
                    supervisorId: null,
                    notes: command.Notes);

                _context.VolunteerHours.Add(hours);

                // Update membership's cumulative hours
                membership.AddVolunteerHours(hours.HoursWorked);

                _logger.LogInformation("Logged {Hours} volunteer hours for membership {MembershipId}",
                    hours.HoursWorked, membershipId);
            }

            await _context.SaveChangesAsync(cancellationToken);

            return new LogVolunteerHoursResult
            {
                IsSuccess = true,
                VolunteerHoursId = hours.Id,
                HoursLogged = hours.HoursWorked
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error logging volunteer hours");
            return new LogVolunteerHoursResult
            {
                IsSuccess = false,
                ErrorMessage = "Failed to log volunteer hours: " + ex.Message
            };
        }
    }

    /// <summary>
    /// The hours an entry adds to its membership's total: none once it is rejected.
    /// </summary>
    private static decimal CountedHours(VolunteerHours hours) =>
        hours.ApprovalStatus == "Rejected" ? 0 : hours.HoursWorked;

    private async Task AdjustMembershipHours(
        Guid organizationId,
        Guid membershipId,
        decimal delta,
        CancellationToken cancellationToken)
    {
        if (delta == 0)
        {
            return;
        }

        var membership = await _context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.Id == membershipId && m.OrganizationId == organizationId, cancellationToken);

        // AddVolunteerHours refuses negative amounts, so the total is set through the entry.
        if (membership != null)
        {
            _context.Entry(membership).Property(m => m.TotalVolunteerHours).CurrentValue += delta;
        }
    }

    private async Task<Guid> GetApproverMembershipId(
        Guid organizationId,
        Guid userId,
        CancellationToken cancellationToken)
    {
        var membership = await _context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == userId, cancellationToken)
            ?? throw new InvalidOperationException("Approver membership not found");

        return membership.Id;
    }
}
