/*
 * Ends an active crew assignment in the caller's organization and frees the assigned crew member
 * in the same save. The handler requires a tenant, loads the non-deleted assignment scoped to that
 * organization and refuses anything not Active. It calls Release with the optional reason, then
 * finds the crew member under the same organization and soft-delete filters and calls OnReleased
 * on it. One SaveChangesAsync commits both changes before the log entry, the DTO mapping and the
 * release notification.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Mapping.Crew;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Crew;

/// <summary>
/// Releases a crew assignment (e.g., end of run, end of HOS window).
/// Marks the assignment Released and the crew member Available again.
/// </summary>
public class ReleaseCrewCommand : ICommand<Result<CrewAssignmentDto>>
{
    public Guid AssignmentId { get; set; }
    public string? Reason { get; set; }
}

public class ReleaseCrewCommandHandler
    : ICommandHandler<ReleaseCrewCommand, Result<CrewAssignmentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ICrewNotificationService _notificationService;
    private readonly ILogger<ReleaseCrewCommandHandler> _logger;

    public ReleaseCrewCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ICrewNotificationService notificationService,
        ILogger<ReleaseCrewCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<Result<CrewAssignmentDto>> HandleAsync(
        ReleaseCrewCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return Result<CrewAssignmentDto>.Failure("No organization context available");
            }

            // Scoping by organization means an assignment id from another tenant yields the same
            // "Assignment not found" failure as an unknown id.
            var assignment = await _context.CrewAssignments.FirstOrDefaultAsync(
                a => a.Id == command.AssignmentId
                  && a.OrganizationId == organizationId
                  && a.DeletedAt == null,
                cancellationToken);

            if (assignment is null)
            {
                return Result<CrewAssignmentDto>.Failure("Assignment not found");
            }

            // Only Active assignments pass, so a second release request for the same assignment
            // fails here instead of releasing it again.
            if (assignment.Status != CrewAssignmentStatus.Active)
            {
                return Result<CrewAssignmentDto>.Failure(
                    $"Assignment is {assignment.Status} - only Active assignments can be released");
            }

            assignment.Release(command.Reason);
            assignment.UpdatedBy = _currentUserService.UserId.ToString();

            // Cascade: crew member goes back to Available
            var crew = await _context.CrewMembers.FirstOrDefaultAsync(
                c => c.Id == assignment.CrewMemberId
                  && c.OrganizationId == organizationId
                  && c.DeletedAt == null, cancellationToken);

            // A missing or soft-deleted crew member does not block the release: the assignment is
            // still saved, and the DTO is mapped with a null crew.
            if (crew is not null)
            {
                crew.OnReleased();
                crew.UpdatedBy = _currentUserService.UserId.ToString();
            }

            // The assignment and the crew member are tracked by the same context, so this single
            // call persists both changes together.
            await _context.SaveChangesAsync(cancellationToken);

            // A null reason is logged as "(none)" but is passed to the notification as null.
            _logger.LogInformation(
                "Assignment released: Assignment={AssignmentId} Crew={CrewMemberId} Train={TrainId} Reason={Reason}",
                assignment.Id, assignment.CrewMemberId, assignment.TrainId, command.Reason ?? "(none)");

            var dto = CrewMappings.ToDto(assignment, crew);
            await _notificationService.NotifyCrewReleasedAsync(dto, command.Reason, cancellationToken);

            return Result<CrewAssignmentDto>.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to release crew assignment {AssignmentId}", command.AssignmentId);
            return Result<CrewAssignmentDto>.Failure("An error occurred: " + ex.Message);
        }
    }
}
