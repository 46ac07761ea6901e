/*
 * Registers a new crew member in the caller's organization after checking that a name and a
 * callsign are given. The trimmed callsign must not already be held by a non-deleted member of the
 * same organization. The handler then builds the entity through CrewMember.Create, stamps the
 * creator, saves and logs. It maps the entity to a DTO and pushes that DTO through the crew
 * notification service before returning it. Validation failures and any exception surface as a
 * failed Result rather than a thrown error.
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
/// Creates a new engineer / conductor profile. Callsign must be unique within
/// the organization. Crew member starts in <see cref="CrewStatus.Available"/>.
/// </summary>
public class CreateCrewMemberCommand : ICommand<Result<CrewMemberDto>>
{
    public string Name { get; set; } = string.Empty;
    public string Callsign { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start empty rather than null, so the handler can pass them straight to
    /// CrewMember.Create when the caller omits them.
    /// </summary>
    public List<CrewRole> QualifiedRoles { get; set; } = new();
    public List<string> QualifiedTerritories { get; set; } = new();
    public DateTime? SeniorityDate { get; set; }
    public Guid? UserId { get; set; }
    public string? Notes { get; set; }
}

public class CreateCrewMemberCommandHandler
    : ICommandHandler<CreateCrewMemberCommand, Result<CrewMemberDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ICrewNotificationService _notificationService;
    private readonly ILogger<CreateCrewMemberCommandHandler> _logger;

    public CreateCrewMemberCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ICrewNotificationService notificationService,
        ILogger<CreateCrewMemberCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<Result<CrewMemberDto>> HandleAsync(
        CreateCrewMemberCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return Result<CrewMemberDto>.Failure("No organization context available");
            }

            // IsNullOrWhiteSpace treats null, empty and blank input alike, so a Name of three
            // spaces fails here.
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                return Result<CrewMemberDto>.Failure("Name is required");
            }

            if (string.IsNullOrWhiteSpace(command.Callsign))
            {
                return Result<CrewMemberDto>.Failure("Callsign is required");
            }

            // The callsign is trimmed once, and that value is used for both the duplicate check
            // and the stored callsign, so " ENG7 " is compared and saved as "ENG7"; Name is passed
            // on untrimmed.
            var callsignTrimmed = command.Callsign.Trim();

            // Soft-deleted members are excluded, so a callsign left by a deleted member can be
            // taken again, and members of other organizations never count as a clash.
            var callsignInUse = await _context.CrewMembers.AnyAsync(
                c => c.OrganizationId == organizationId
                  && c.Callsign == callsignTrimmed
                  && c.DeletedAt == null,
                cancellationToken);

            if (callsignInUse)
            {
                return Result<CrewMemberDto>.Failure(
                    $"Callsign '{callsignTrimmed}' is already in use");
            }

            var crew = CrewMember.Create(
                organizationId,
                command.Name,
                callsignTrimmed,
                command.QualifiedRoles,
                command.QualifiedTerritories,
                command.SeniorityDate,
                command.UserId,
                command.Notes);

            crew.CreatedBy = _currentUserService.UserId.ToString();

            _context.CrewMembers.Add(crew);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Crew member created: Id={CrewMemberId} Name={Name} Callsign={Callsign} Org={OrganizationId}",
                crew.Id, crew.Name, crew.Callsign, organizationId);

            var dto = CrewMappings.ToDto(crew);
            // The notification runs only after SaveChangesAsync succeeds, so listeners never hear
            // of a member that was not stored; if the notification throws, the catch returns a
            // failure although the member is already saved.
            await _notificationService.NotifyCrewMemberUpdatedAsync(dto, cancellationToken);

            return Result<CrewMemberDto>.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create crew member");
            return Result<CrewMemberDto>.Failure("An error occurred: " + ex.Message);
        }
    }
}
