/*
 * Looks up one train by id for the current tenant and returns it as a TrainDto, or null when no
 * tenant is set or no matching undeleted train exists. The handler reads the tenant from
 * ITenantService and loads the train with its layout, current schedule and consist in one query.
 * It then copies the entity's fields into the DTO, taking the layout and schedule names and the
 * consist count from the loaded related data.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Trains;

public class GetTrainByIdQuery : IQuery<TrainDto?>
{
    public Guid TrainId { get; set; }
}

public class GetTrainByIdQueryHandler : IQueryHandler<GetTrainByIdQuery, TrainDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetTrainByIdQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<TrainDto?> HandleAsync(GetTrainByIdQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // Having no tenant gives the same null result as a missing train, so a caller cannot tell
        // the two cases apart.
        if (!tenantId.HasValue)
        {
            return null;
        }

        // The organization and DeletedAt conditions make an id that belongs to another tenant, or
        // a soft-deleted train, come back as null just like an unknown id.
        var train = await _context.Trains
            .Include(t => t.Layout)
            .Include(t => t.CurrentSchedule)
            .Include(t => t.Consist)
            .Where(t => t.Id == query.TrainId && t.OrganizationId == tenantId.Value && t.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (train == null)
        {
            return null;
        }

        // CurrentBlockName is always null here and only the block id is copied. ConsistCount
        // counts the Consist collection, which is why Consist is included in the query.
        return new TrainDto
        {
            Id = train.Id,
            OrganizationId = train.OrganizationId,
            LayoutId = train.LayoutId,
            LayoutName = train.Layout.Name,
            Name = train.Name,
            Description = train.Description,
            TrainType = train.TrainType,
            DccAddress = train.DccAddress,
            DccSystem = train.DccSystem,
            CurrentBlockId = train.CurrentBlockId,
            CurrentBlockName = null,
            CurrentSpeed = train.CurrentSpeed,
            Direction = train.Direction,
            OperationMode = train.OperationMode,
            CurrentScheduleId = train.CurrentScheduleId,
            CurrentScheduleName = train.CurrentSchedule?.Name,
            NextMarker = train.NextMarker,
            Length = train.Length,
            MaxSpeed = train.MaxSpeed,
            BrakeCompensation = train.BrakeCompensation,
            ConsistCount = train.Consist.Count,
            CreatedAt = train.CreatedAt,
            UpdatedAt = train.UpdatedAt
        };
    }
}
