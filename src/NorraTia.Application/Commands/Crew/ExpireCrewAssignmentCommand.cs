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
/// Expires a crew assignment due to hours-of-service violation (HOS-01) or
/// scheduled duty end. Distinct from <see cref="ReleaseCrewCommand"/> in that
/// this is mandated by rule, not a voluntary release.
/// </summary>
public class ExpireCrewAssignmentCommand : ICommand<Result<CrewAssignmentDto>>
{
    public Guid AssignmentId { get; set; }
    public string Reason { get; set; } = "Hours of service exceeded";
}

public class ExpireCrewAssignmentCommandHandler
    : ICommandHandler<ExpireCrewAssignmentCommand, Result<CrewAssignmentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ICrewNotificationService _notificationService;
    private readonly ILogger<ExpireCrewAssignmentCommandHandler> _logger;

    public ExpireCrewAssignmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ICrewNotificationService notificationService,
        ILogger<ExpireCrewAssignmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<Result<CrewAssignmentDto>> HandleAsync(
        ExpireCrewAssignmentCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // NOTE: Unlike other crew commands, expire still works without an
            // organization context. The HOS background service runs without a user
            // context (tenant id = Guid.Empty), so in that case the assignment is
            // looked up across organizations; otherwise mandated expirations would be
            // silently dropped. Safety-critical operations must act on any assignment (FRA 2017 HOS-01).
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty && _currentUserService.UserId != Guid.Empty)
            {
                return Result<CrewAssignmentDto>.Failure("Assignment not found");
            }
            var assignment = organizationId != Guid.Empty
                ? await _context.CrewAssignments.FirstOrDefaultAsync(
                    a => a.Id == command.AssignmentId
                      && a.OrganizationId == organizationId
                      && a.DeletedAt == null,
                    cancellationToken)
                : await _context.CrewAssignments.FirstOrDefaultAsync(
                    a => a.Id == command.AssignmentId
                      && a.DeletedAt == null,
                    cancellationToken);

            if (assignment is null)
            {
                return Result<CrewAssignmentDto>.Failure("Assignment not found");
            }

            if (assignment.Status != CrewAssignmentStatus.Active)
            {
                return Result<CrewAssignmentDto>.Failure(
                    $"Assignment is {assignment.Status} - only Active assignments can be expired");
            }

            assignment.Expire(command.Reason);
            assignment.UpdatedBy = _currentUserService.UserId != Guid.Empty
                ? _currentUserService.UserId.ToString()
                : "HOS_MONITOR";

            var crew = await _context.CrewMembers.FirstOrDefaultAsync(
                c => c.Id == assignment.CrewMemberId && c.DeletedAt == null, cancellationToken);

            if (crew is not null)
            {
                crew.OnReleased();
                // Move to OffDuty until they sign back on (FRA 2017 HOS-06).
                crew.ChangeStatus(CrewStatus.OffDuty);
            }

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogWarning(
                "HOS EXPIRY: Assignment={AssignmentId} Crew={CrewMemberId} Train={TrainId} DurationMin={Duration:F1} Reason={Reason}",
                assignment.Id, assignment.CrewMemberId, assignment.TrainId,
                assignment.DurationMinutes, command.Reason);

            var dto = CrewMappings.ToDto(assignment, crew);
            await _notificationService.NotifyCrewReleasedAsync(dto, command.Reason, cancellationToken);

            return Result<CrewAssignmentDto>.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to expire assignment {AssignmentId}", command.AssignmentId);
            return Result<CrewAssignmentDto>.Failure("An error occurred: " + ex.Message);
        }
    }
}
