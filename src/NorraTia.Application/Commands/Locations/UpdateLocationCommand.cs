/*
 * Defines a command that carries the complete new state of an existing location, and the handler
 * that applies it for the current tenant. The handler confirms the location belongs to the tenant.
 * It rejects a parent that is the location itself, that does not exist, or that lies below the
 * location in the hierarchy. It then passes every command property to the entity's domain methods,
 * saves the location and commits. Because every property is passed on each call, a caller changing
 * one field must still send current values for the rest.
 */
using AutoMapper;
using FluentValidation;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Locations;

/// <summary>
/// Command to update an existing location
/// </summary>
public class UpdateLocationCommand : ICommand<Result<bool>>
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public LocationType Type { get; set; }
    public string? Code { get; set; }
    public Guid? ParentLocationId { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>
    /// Null is passed unchanged to SetCapacity.
    /// </summary>
    public int? Capacity { get; set; }
    /// <summary>
    /// Defaults to true, so a command that leaves it unset reactivates the location when handled.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Handler for updating locations
/// </summary>
public class UpdateLocationCommandHandler : ICommandHandler<UpdateLocationCommand, Result<bool>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ITenantService _tenantService;
    private readonly IMapper _mapper;
    private readonly ILogger<UpdateLocationCommandHandler> _logger;

    public UpdateLocationCommandHandler(
        IUnitOfWork unitOfWork,
        ITenantService tenantService,
        IMapper mapper,
        ILogger<UpdateLocationCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _tenantService = tenantService;
        _mapper = mapper;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(
        UpdateLocationCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var orgId = _tenantService.GetCurrentTenantId();
            if (orgId == Guid.Empty)
            {
                return Result<bool>.Failure("No organization context available");
            }

            // Set the tenant context for repository queries
            _unitOfWork.SetTenantId(orgId);

            // Validate location exists
            var location = await _unitOfWork.Locations.GetByIdAsync(command.Id, cancellationToken);
            // The organization is compared here as well as through the tenant-scoped unit of work,
            // so a location from another organization reads as not found.
            if (location == null || location.OrganizationId != orgId)
            {
                return Result<bool>.Failure("Location not found");
            }

            // Validate parent location if specified
            if (command.ParentLocationId.HasValue)
            {
                // Prevent a location from being its own parent
                if (command.ParentLocationId.Value == command.Id)
                {
                    return Result<bool>.Failure("Location cannot be its own parent");
                }
            }
            if (command.ParentLocationId.HasValue)
            {
                var parentLocation = await _unitOfWork.Locations.GetByIdAsync(command.ParentLocationId.Value, cancellationToken);
                // The parent's existence is checked here. Its active state and organization
                // are not compared; its ancestors are walked so the location is not moved under itself.
                if (parentLocation == null)
                {
                    return Result<bool>.Failure("Parent location not found");
                }

                // The walk climbs from the proposed parent toward the root. For example, to put A
                // under C where C's parent is B and B's parent is A, the visited set starts as
                // {C}, B is added and is not A, then B's parent A equals the command's Id and the
                // move fails.
                var visited = new HashSet<Guid> { command.ParentLocationId.Value };
                var ancestorId = parentLocation.ParentLocationId;
                // The loop ends at a location with no parent, when an id repeats (a cycle already
                // stored), or when an ancestor cannot be loaded, because a null ancestor yields a
                // null id.
                while (ancestorId.HasValue && visited.Add(ancestorId.Value))
                {
                    if (ancestorId.Value == command.Id)
                    {
                        return Result<bool>.Failure("Location cannot be moved under one of its own descendants");
                    }
                    var ancestor = await _unitOfWork.Locations.GetByIdAsync(ancestorId.Value, cancellationToken);
                    ancestorId = ancestor?.ParentLocationId;
                }
            }

            // Update location properties using domain methods
            location.Update(command.Name, command.Description, command.Type, command.Code);
            // A null parent id from the command is passed through as is.
            location.MoveToParent(command.ParentLocationId);
            location.SetDisplayOrder(command.DisplayOrder);
            location.SetCapacity(command.Capacity);

            // The active state is set explicitly on every update, with Deactivate or Activate
            // chosen from the flag.
            if (!command.IsActive)
                location.Deactivate();
            else
                location.Activate();

            // Save location
            await _unitOfWork.Locations.UpdateAsync(location, cancellationToken);

            // Commit changes
            await _unitOfWork.CommitAsync(cancellationToken);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            // Any exception from the lookups, the domain methods or the commit ends here, and the
            // caller gets only a generic Failure.
            _logger.LogError(ex, "Error updating location {LocationId}", command.Id);
            return Result<bool>.Failure("An error occurred while updating the location");
        }
    }
}
