/*
 * Defines the request for opening a restoration project on a piece of equipment and the handler
 * that carries it out. The handler reads the organization from the tenant service and confirms the
 * equipment is a rolling-stock row of that organization with no DeletedAt value. It then builds
 * the project through the domain factory and saves it. Afterwards it loads the equipment again
 * without tracking to fill a display name, since the mapper otherwise falls back to a placeholder.
 * No exceptions are caught here, so errors from the factory or the save reach the caller.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to create a new restoration project
/// </summary>
public class CreateRestorationProjectCommand : ICommand<Result<RestorationProjectDto>>
{
    /// <summary>
    /// Must name a rolling-stock row of the current organization that has no DeletedAt value, or
    /// the handler returns a not-found failure.
    /// </summary>
    public Guid EquipmentId { get; init; }
    public string ProjectName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public DateTime StartDate { get; init; }
    public Guid ProjectManagerId { get; init; }
    public string ScopeOfWork { get; init; } = string.Empty;
    public decimal EstimatedCost { get; init; }
    /// <summary>
    /// Optional; a null value is passed unchanged to the factory.
    /// </summary>
    public DateTime? EstimatedCompletionDate { get; init; }
}

/// <summary>
/// Handler for CreateRestorationProjectCommand
/// </summary>
public class CreateRestorationProjectCommandHandler : ICommandHandler<CreateRestorationProjectCommand, Result<RestorationProjectDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateRestorationProjectCommandHandler> _logger;

    public CreateRestorationProjectCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateRestorationProjectCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<RestorationProjectDto>> HandleAsync(
        CreateRestorationProjectCommand command,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // An empty Guid is treated as no tenant and turned into a failure Result before any query
        // runs.
        if (organizationId == Guid.Empty)
        {
            return Result<RestorationProjectDto>.Failure("No organization context available");
        }

        // Verify equipment exists and belongs to organization
        var equipmentExists = await _context.RollingStocks
            .AnyAsync(r => r.Id == command.EquipmentId &&
                          r.OrganizationId == organizationId &&
                          r.DeletedAt == null,
                     cancellationToken);

        // Soft-deleted equipment counts as missing here.
        if (!equipmentExists)
        {
            return Result<RestorationProjectDto>.Failure($"Equipment {command.EquipmentId} not found");
        }

        // Create the restoration project
        var project = RestorationProject.Create(
            organizationId,
            command.EquipmentId,
            command.ProjectName,
            command.Description,
            command.StartDate,
            command.ProjectManagerId,
            command.ScopeOfWork,
            command.EstimatedCost,
            command.EstimatedCompletionDate);

        // The project is saved before the equipment lookup below, so it stays stored even if that
        // lookup finds nothing.
        _context.RestorationProjects.Add(project);
        await _context.SaveChangesAsync(cancellationToken);

        // Map to DTO
        var equipment = await _context.RollingStocks
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == command.EquipmentId, cancellationToken);

        var dto = MapToDto(project);
        // When the equipment is found, the name is rebuilt as reporting mark, road number, then
        // name; for example ABC, 1234 and Caboose give "ABC 1234 - Caboose". This replaces the
        // value MapToDto set.
        if (equipment != null)
        {
            dto.EquipmentName = $"{equipment.ReportingMark} {equipment.RoadNumber} - {equipment.Name}";
        }

        _logger.LogInformation(
            "Created restoration project {ProjectId} for equipment {EquipmentId} in organization {OrganizationId}",
            project.Id,
            command.EquipmentId,
            organizationId);

        return Result<RestorationProjectDto>.Success(dto);
    }

    /// <summary>
    /// Enum values become their ToString names, and a null Equipment navigation yields "Unknown
    /// Equipment". A null Photos collection becomes an empty list, and a photo with no Phase keeps
    /// Phase null.
    /// </summary>
    internal static RestorationProjectDto MapToDto(RestorationProject project)
    {
        return new RestorationProjectDto
        {
            Id = project.Id,
            OrganizationId = project.OrganizationId,
            EquipmentId = project.EquipmentId,
            EquipmentName = project.Equipment is not null
                ? $"{project.Equipment.ReportingMark} {project.Equipment.RoadNumber} - {project.Equipment.Name}"
                : "Unknown Equipment",
            ProjectName = project.ProjectName,
            Description = project.Description,
            Status = project.Status.ToString(),
            CurrentPhase = project.CurrentPhase.ToString(),
            StartDate = project.StartDate,
            EstimatedCompletionDate = project.EstimatedCompletionDate,
            ActualCompletionDate = project.ActualCompletionDate,
            EstimatedCost = project.EstimatedCost,
            ActualCost = project.ActualCost,
            DonationsReceived = project.DonationsReceived,
            GrantsReceived = project.GrantsReceived,
            ProjectManagerId = project.ProjectManagerId,
            ScopeOfWork = project.ScopeOfWork,
            ProgressNotes = project.ProgressNotes,
            MilestonesJson = project.MilestonesJson,
            Photos = project.Photos?.Select(p => new RestorationPhotoDto
            {
                Id = p.Id,
                RestorationProjectId = p.RestorationProjectId,
                DocumentId = p.DocumentId,
                PhotoType = p.PhotoType.ToString(),
                Caption = p.Caption,
                DisplayOrder = p.DisplayOrder,
                Phase = p.Phase?.ToString(),
                CreatedAt = p.CreatedAt
            }).ToList() ?? new List<RestorationPhotoDto>(),
            CreatedAt = project.CreatedAt,
            UpdatedAt = project.UpdatedAt
        };
    }
}
