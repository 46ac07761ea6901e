/*
 * Updates the profile, callsign, qualified roles and qualified territories of one non-deleted crew
 * member in the current tenant, then saves once and broadcasts the result. The tenant id scopes
 * both the lookup and the callsign conflict query. Roles and territories are each replaced only
 * when their list is non-null. The DTO is mapped and sent to the notification service only after
 * SaveChangesAsync succeeds, and any exception is returned as a Failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Mapping.Crew;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Crew;

/// <summary>
/// Handler for updating crew member roles and skills
/// </summary>
public class UpdateCrewMemberCommandHandler : ICommandHandler<UpdateCrewMemberCommand, Result<CrewMemberDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Supplies the user id written to UpdatedBy as a string.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Receives the mapped DTO after the save, so listeners get the persisted values.
    /// </summary>
    private readonly ICrewNotificationService _notificationService;
    private readonly ILogger<UpdateCrewMemberCommandHandler> _logger;

    public UpdateCrewMemberCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ICrewNotificationService notificationService,
        ILogger<UpdateCrewMemberCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<Result<CrewMemberDto>> HandleAsync(UpdateCrewMemberCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Guid.Empty is treated as no organization; every later query filters on this id, so
            // crew members of other organizations are never loaded or matched.
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return Result<CrewMemberDto>.Failure("No organization context available");
            }

            // A soft-deleted row (DeletedAt set), a wrong id and another organization's id all end
            // in the same "not found" failure.
            var crew = await _context.CrewMembers
                .FirstOrDefaultAsync(c => c.Id == command.CrewMemberId && 
                                         c.OrganizationId == organizationId && 
                                         !c.DeletedAt.HasValue, cancellationToken);

            if (crew == null)
            {
                return Result<CrewMemberDto>.Failure("Crew member not found");
            }

            // A null Callsign becomes an empty string and surrounding whitespace is trimmed, so "
            // K9 " is compared and passed to UpdateProfile as "K9".
            var newCallsign = command.Callsign?.Trim() ?? string.Empty;
            // The ordinal comparison means a case-only change such as "alpha" to "Alpha" still
            // runs the conflict query, while an unchanged callsign skips it.
            if (!string.Equals(crew.Callsign, newCallsign, StringComparison.Ordinal))
            {
                // Excluding this member's own id and soft-deleted rows means only other active
                // members in the organization can block the callsign; changing to an empty
                // callsign also fails if another active member already has "".
                var conflict = await _context.CrewMembers
                    .AnyAsync(c => c.OrganizationId == organizationId
                                && c.Callsign == newCallsign
                                && c.Id != command.CrewMemberId
                                && !c.DeletedAt.HasValue, cancellationToken);
                if (conflict)
                {
                    return Result<CrewMemberDto>.Failure($"Callsign '{newCallsign}' is already in use");
                }
            }

            crew.UpdateProfile(command.Name, newCallsign, command.Notes);

            // Replace the crew's qualified roles wholesale. Domain methods are
            // "add if missing" so we strip unselected roles first via parse-and-
            // remove, then re-add the selected ones (idempotent for already-set).
            if (command.QualifiedRoles is not null)
            {
                // ToList copies the roles because RemoveQualifiedRole changes the collection being
                // enumerated; stored strings that don't parse as a CrewRole are left in place.
                foreach (var existing in crew.QualifiedRoles.ToList())
                {
                    if (Enum.TryParse<CrewRole>(existing, ignoreCase: true, out var parsed))
                    {
                        crew.RemoveQualifiedRole(parsed);
                    }
                }
                // Distinct drops repeated roles in the request; an empty list removes every
                // parsable role, while a null list leaves roles untouched.
                foreach (var role in command.QualifiedRoles.Distinct())
                {
                    crew.AddQualifiedRole(role);
                }
            }

            // Replace-all sync for qualified territories, mirroring QualifiedRoles
            // (full set replace, no add/remove diffs).
            if (command.QualifiedTerritories is not null)
            {
                // The collection is changed in place, and marking the property modified below
                // makes SaveChangesAsync include it in the update regardless of change detection.
                var entry = _context.CrewMembers.Entry(crew);
                crew.QualifiedTerritories.Clear();
                // Blank entries are dropped and the rest trimmed before Distinct, so [" North",
                // "North", " "] becomes ["North"]; Distinct is case-sensitive, so "north" would
                // stay as a separate entry.
                foreach (var territory in command.QualifiedTerritories
                                                  .Where(t => !string.IsNullOrWhiteSpace(t))
                                                  .Select(t => t.Trim())
                                                  .Distinct())
                {
                    crew.QualifiedTerritories.Add(territory);
                }
                entry.Property(c => c.QualifiedTerritories).IsModified = true;
            }
            // Stamped after all changes so the single SaveChangesAsync writes profile, roles,
            // territories and UpdatedBy together.
            crew.UpdatedBy = _currentUserService.UserId.ToString();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Crew member updated: Id={CrewMemberId} Name={Name}", 
                crew.Id, crew.Name);

            var dto = CrewMappings.ToDto(crew);

            await _notificationService.NotifyCrewMemberUpdatedAsync(dto, cancellationToken);

            return Result<CrewMemberDto>.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update crew member {CrewMemberId}", command.CrewMemberId);
            // Every exception, including database and notification failures, becomes a Failure
            // that includes ex.Message.
            return Result<CrewMemberDto>.Failure($"An error occurred: {ex.Message}");
        }
    }
}
