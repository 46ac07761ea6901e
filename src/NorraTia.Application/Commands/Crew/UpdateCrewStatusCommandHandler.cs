/*
 * Changes a crew member's availability status within the current tenant, and blocks both setting
 * OnDuty and leaving OnDuty through this path. An OnDuty request is rejected before any database
 * read; then the non-deleted member is loaded by id and organization, and a current OnDuty status
 * blocks the change. After that ChangeStatus applies the new status, UpdatedBy is stamped and one
 * SaveChangesAsync persists both. The mapped DTO is then broadcast, and any exception becomes a
 * Failure carrying its message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Mapping.Crew;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Crew;

/// <summary>
/// Handler for updating crew member status
/// </summary>
public class UpdateCrewStatusCommandHandler : ICommandHandler<UpdateCrewStatusCommand, Result<CrewMemberDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ICrewNotificationService _notificationService;
    private readonly ILogger<UpdateCrewStatusCommandHandler> _logger;

    public UpdateCrewStatusCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ICrewNotificationService notificationService,
        ILogger<UpdateCrewStatusCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<Result<CrewMemberDto>> HandleAsync(UpdateCrewStatusCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Returning on Guid.Empty keeps the query below from running with an empty
            // organization filter.
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return Result<CrewMemberDto>.Failure("No organization context available");
            }

            // Don't allow manually setting OnDuty - that only happens via assignment
            if (command.NewStatus == Domain.Enums.RailCommand.CrewStatus.OnDuty)
            {
                return Result<CrewMemberDto>.Failure("Cannot transition to OnDuty directly - use AssignCrew command");
            }

            // Filtering by organization makes an id from another tenant look the same as a missing
            // or soft-deleted member: each returns "Crew member not found".
            var crew = await _context.CrewMembers
                .FirstOrDefaultAsync(c => c.Id == command.CrewMemberId && 
                                         c.OrganizationId == organizationId && 
                                         !c.DeletedAt.HasValue, cancellationToken);

            if (crew == null)
            {
                return Result<CrewMemberDto>.Failure("Crew member not found");
            }

            // Don't allow changing from OnDuty without releasing assignment first
            if (crew.Status == Domain.Enums.RailCommand.CrewStatus.OnDuty && 
                command.NewStatus != Domain.Enums.RailCommand.CrewStatus.OnDuty)
            {
                // OnDuty requests were already rejected above, so any member currently OnDuty gets
                // this failure whatever status was requested.
                return Result<CrewMemberDto>.Failure("Crew is OnDuty - release the assignment first");
            }

            // Any further transition rules are left to ChangeStatus; if it throws, the catch below
            // returns a Failure and nothing is saved.
            crew.ChangeStatus(command.NewStatus);
            crew.UpdatedBy = _currentUserService.UserId.ToString();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Crew status updated: Id={CrewMemberId} NewStatus={Status}", 
                crew.Id, command.NewStatus);

            // Mapped after saving so the broadcast carries the persisted status, and the
            // notification runs only when the save succeeded.
            var dto = CrewMappings.ToDto(crew);

            // Broadcast update event
            await _notificationService.NotifyCrewMemberUpdatedAsync(dto, cancellationToken);

            return Result<CrewMemberDto>.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update crew status for {CrewMemberId}", command.CrewMemberId);
            // The exception message is passed back to the caller inside the Failure.
            return Result<CrewMemberDto>.Failure($"An error occurred: {ex.Message}");
        }
    }
}
