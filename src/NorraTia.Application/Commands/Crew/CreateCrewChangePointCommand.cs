/*
 * Validates and stores a new crew-change point for a layout in the caller's organization, and
 * returns it as a DTO inside a Result. The handler reads the tenant id and rejects an empty tenant
 * or layout id. It then confirms the layout exists in that organization and is not soft-deleted,
 * builds the entity through CrewChangePoint.Create, stamps the creator, saves, logs and maps.
 * Every rejection and any thrown exception comes back as a failed Result instead of propagating to
 * the caller.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Mapping.Crew;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Crew;

/// <summary>
/// Creates a new crew-change point for a layout.
/// </summary>
public class CreateCrewChangePointCommand : ICommand<Result<CrewChangePointDto>>
{
    public Guid LayoutId { get; set; }
    public Guid? BlockId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? StationName { get; set; }
    public TimeOnly? ScheduledTime { get; set; }
    /// <summary>
    /// Defaults to 480 minutes, that is 8 hours, when the caller leaves it unset; the value goes to
    /// CrewChangePoint.Create unchanged.
    /// </summary>
    public int MinCrewRestMinutes { get; set; } = 480;
    public string? Notes { get; set; }
}

public class CreateCrewChangePointCommandHandler
    : ICommandHandler<CreateCrewChangePointCommand, Result<CrewChangePointDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateCrewChangePointCommandHandler> _logger;

    public CreateCrewChangePointCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<CreateCrewChangePointCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<CrewChangePointDto>> HandleAsync(
        CreateCrewChangePointCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            // Guid.Empty from the tenant service means no organization was resolved; stopping here
            // keeps the layout query below from ever running with an empty organization filter.
            if (organizationId == Guid.Empty)
            {
                return Result<CrewChangePointDto>.Failure("No organization context available");
            }

            if (command.LayoutId == Guid.Empty)
            {
                return Result<CrewChangePointDto>.Failure("LayoutId is required");
            }

            // The layout must match on both id and the caller's organization and must not be
            // soft-deleted, so a layout from another organization is reported the same way as one
            // that does not exist.
            var layoutExists = await _context.Layouts.AnyAsync(
                l => l.Id == command.LayoutId
                  && l.OrganizationId == organizationId
                  && l.DeletedAt == null,
                cancellationToken);

            if (!layoutExists)
            {
                return Result<CrewChangePointDto>.Failure("Layout not found in your organization");
            }

            var point = CrewChangePoint.Create(
                organizationId,
                command.LayoutId,
                command.Name,
                command.BlockId,
                command.StationName,
                command.ScheduledTime,
                command.MinCrewRestMinutes,
                command.Notes);

            // The creator is set before the entity is added, so it is written as part of the same
            // insert.
            point.CreatedBy = _currentUserService.UserId.ToString();

            _context.CrewChangePoints.Add(point);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Crew change point created: Id={ChangePointId} Layout={LayoutId} Name={Name}",
                point.Id, point.LayoutId, point.Name);

            return Result<CrewChangePointDto>.Success(CrewMappings.ToDto(point));
        }
        catch (Exception ex)
        {
            // Exceptions from the query, the factory or the save are logged with their stack and
            // turned into a failed Result whose text carries the exception message.
            _logger.LogError(ex, "Failed to create crew change point");
            return Result<CrewChangePointDto>.Failure("An error occurred: " + ex.Message);
        }
    }
}
