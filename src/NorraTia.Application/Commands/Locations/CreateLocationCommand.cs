/*
 * Handles a create-location request. It rejects a blank name or a missing tenant, checks that any
 * given parent location exists, builds the entity through Location.Create and applies an optional
 * capacity. It then adds and commits the location through the unit of work and returns the mapped
 * DTO. Every failure, including exceptions, comes back as a failed Result rather than a throw.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Application.DTOs.Locations;

namespace NorraTia.Application.Commands.Locations;

/// <summary>
/// Input for creating a location; Name defaults to empty, so an unset name fails the handler's name
/// check.
/// </summary>
public class CreateLocationCommand : ICommand<Result<LocationDto>>
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid? ParentLocationId { get; set; }
    public LocationType Type { get; set; }
    public string? Code { get; set; }
    public int? Capacity { get; set; }
}

public class CreateLocationCommandHandler : ICommandHandler<CreateLocationCommand, Result<LocationDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ITenantService _tenantService;
    private readonly IMapper _mapper;
    private readonly ILogger<CreateLocationCommandHandler> _logger;

    public CreateLocationCommandHandler(
        IUnitOfWork unitOfWork,
        ITenantService tenantService,
        IMapper mapper,
        ILogger<CreateLocationCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _tenantService = tenantService;
        _mapper = mapper;
        _logger = logger;
    }

    public async Task<Result<LocationDto>> HandleAsync(CreateLocationCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Whitespace-only names count as missing, so "   " fails here before any tenant or
            // database work.
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                return Result<LocationDto>.Failure("Location name is required");
            }

            var orgId = _tenantService.GetCurrentTenantId();
            if (orgId == Guid.Empty)
            {
                return Result<LocationDto>.Failure("No organization context available");
            }
            // The tenant is set on the unit of work before the parent lookup and the add, both of
            // which go through it.
            _unitOfWork.SetTenantId(orgId);

            // Validate parent if specified
            if (command.ParentLocationId.HasValue)
            {
                var parent = await _unitOfWork.Locations.GetByIdAsync(command.ParentLocationId.Value, cancellationToken);
                if (parent == null)
                {
                    return Result<LocationDto>.Failure("Parent location not found");
                }
            }

            var location = Location.Create(
                orgId,
                command.Name,
                command.Type,
                command.Description,
                command.ParentLocationId,
                command.Code);

            // Capacity is set only when supplied; otherwise whatever Location.Create leaves in
            // place stands.
            if (command.Capacity.HasValue)
            {
                location.SetCapacity(command.Capacity);
            }

            await _unitOfWork.Locations.AddAsync(location, cancellationToken);
            await _unitOfWork.CommitAsync(cancellationToken);

            return Result<LocationDto>.Success(_mapper.Map<LocationDto>(location));
        }
        catch (Exception ex)
        {
            // Any exception from the lookup, the add or the commit is logged and turned into a
            // generic failure message, so callers never see the exception itself.
            _logger.LogError(ex, "Error creating location");
            return Result<LocationDto>.Failure("An error occurred while creating the location");
        }
    }
}
