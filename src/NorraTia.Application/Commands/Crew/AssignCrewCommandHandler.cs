/*
 * Assigns a crew member to a train by running a fixed series of checks, each returning a failed
 * Result at the first problem, then creating a CrewAssignment and moving the crew member to
 * Assigned. The tenant id from ITenantService scopes the crew and train lookups, and
 * ICurrentUserService supplies the acting user for the audit fields. Both changes are written by
 * one save, after which the assignment is logged, mapped to a DTO and broadcast. Any exception is
 * logged and turned into a failed Result instead of propagating.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Mapping.Crew;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Crew;

/// <summary>
/// Assigns a crew member to drive a specific train's locomotive.
///
/// Safety checks:
///   - Crew status must be Available
///   - Crew must be qualified for the requested role (HOS-02)
///   - Crew must not already have an Active assignment (one engineer per locomotive)
///   - Train must exist in this org and not already have an Active crew assignment
///
/// On success: marks crew as Assigned; records HOS start time via CrewAssignment.Create().
/// </summary>
public class AssignCrewCommandHandler : ICommandHandler<AssignCrewCommand, Result<CrewAssignmentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ICrewNotificationService _notificationService;
    private readonly ILogger<AssignCrewCommandHandler> _logger;

    public AssignCrewCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ICrewNotificationService notificationService,
        ILogger<AssignCrewCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<Result<CrewAssignmentDto>> HandleAsync(
        AssignCrewCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty tenant id is treated as no organisation; without this check the lookups
            // below would search for rows with an empty OrganizationId.
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return Result<CrewAssignmentDto>.Failure("No organization context available");
            }

            // The address range is checked before any query, so 0 or 10000 fails at once while 1
            // and 9999 pass.
            if (command.DccAddress is < 1 or > 9999)
            {
                return Result<CrewAssignmentDto>.Failure("DCC address must be between 1 and 9999");
            }

            // 1. Validate crew exists in this org
            var crew = await _context.CrewMembers.FirstOrDefaultAsync(
                c => c.Id == command.CrewMemberId
                  && c.OrganizationId == organizationId
                  && c.DeletedAt == null,
                cancellationToken);

            // Crew from another organisation or soft-deleted crew read as not found here rather
            // than as forbidden.
            if (crew is null)
            {
                return Result<CrewAssignmentDto>.Failure("Crew member not found");
            }

            // 2. Validate crew is Available
            if (crew.Status != CrewStatus.Available)
            {
                // The message names the current status, so a crew member who is already Assigned
                // is refused with that status in the text.
                return Result<CrewAssignmentDto>.Failure(
                    $"Crew member '{crew.Name}' is {crew.Status} - cannot accept a new assignment");
            }

            // 3. Validate crew is qualified for the role (HOS-02)
            if (!crew.IsQualifiedFor(command.Role))
            {
                return Result<CrewAssignmentDto>.Failure(
                    $"Crew member '{crew.Name}' is not qualified as {command.Role}");
            }

            // 4. Validate crew does not already have an Active assignment
            var crewHasActiveAssignment = await _context.CrewAssignments.AnyAsync(
                a => a.CrewMemberId == command.CrewMemberId
                  && a.Status == CrewAssignmentStatus.Active
                  && a.DeletedAt == null,
                cancellationToken);

            // This query is not scoped to the organisation, which is enough because the crew
            // member was already confirmed to belong to it.
            if (crewHasActiveAssignment)
            {
                return Result<CrewAssignmentDto>.Failure(
                    "Crew member already has an active assignment");
            }

            // 5. Validate train exists in this org and doesn't already have an Active crew assignment
            var trainExists = await _context.Trains.AnyAsync(
                t => t.Id == command.TrainId
                  && t.OrganizationId == organizationId
                  && t.DeletedAt == null,
                cancellationToken);

            if (!trainExists)
            {
                return Result<CrewAssignmentDto>.Failure("Train not found");
            }

            // The train's active-assignment check also skips the organisation filter, since the
            // train was verified to be in this organisation just above.
            var trainHasActiveAssignment = await _context.CrewAssignments.AnyAsync(
                a => a.TrainId == command.TrainId
                  && a.Status == CrewAssignmentStatus.Active
                  && a.DeletedAt == null,
                cancellationToken);

            if (trainHasActiveAssignment)
            {
                return Result<CrewAssignmentDto>.Failure(
                    "Train already has an active crew assignment");
            }

            // 6. Create assignment
            var assignment = CrewAssignment.Create(
                organizationId,
                command.CrewMemberId,
                command.TrainId,
                command.DccAddress,
                command.ConnectionId,
                command.Role,
                _currentUserService.UserId != Guid.Empty ? _currentUserService.UserId : null,
                command.CrewChangePointId);

            // CreatedBy always takes the user id's string form, while the Create call above passes
            // null instead of an empty id.
            assignment.CreatedBy = _currentUserService.UserId.ToString();

            // 7. Update crew status -> Assigned
            crew.OnAssigned(assignment.Id);
            crew.UpdatedBy = _currentUserService.UserId.ToString();

            // The new assignment and the crew's status change are written in a single
            // SaveChangesAsync call.
            _context.CrewAssignments.Add(assignment);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Crew assigned: CrewMember={CrewMemberId} Train={TrainId} DCC={DccAddress} Role={Role} Assignment={AssignmentId}",
                command.CrewMemberId, command.TrainId, command.DccAddress, command.Role, assignment.Id);

            // Mapping runs after the save and combines the assignment with the tracked crew
            // entity.
            var dto = CrewMappings.ToDto(assignment, crew);
            // The broadcast happens only after the save; if it throws, the assignment is already
            // stored but the caller still gets a Failure.
            await _notificationService.NotifyCrewAssignedAsync(dto, cancellationToken);

            return Result<CrewAssignmentDto>.Success(dto);
        }
        catch (Exception ex)
        {
            // The whole command is serialized into the log entry so the failing input can be read
            // back.
            _logger.LogError(ex,
                "Failed to assign crew: {CommandJson}",
                System.Text.Json.JsonSerializer.Serialize(command));
            // The exception's message is passed through to the caller inside the failure text.
            return Result<CrewAssignmentDto>.Failure("An error occurred: " + ex.Message);
        }
    }
}
