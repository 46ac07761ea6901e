using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class ListOperationsSchedulesQuery : IQuery<List<OperationsScheduleDto>>
{
    public Guid LayoutId { get; set; }
    public bool? IsActive { get; set; }
}

public class ListOperationsSchedulesQueryHandler
    : IQueryHandler<ListOperationsSchedulesQuery, List<OperationsScheduleDto>>
{
    private readonly IApplicationDbContext _context;

    public ListOperationsSchedulesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<OperationsScheduleDto>> HandleAsync(
        ListOperationsSchedulesQuery query,
        CancellationToken cancellationToken = default)
    {
        var schedules = _context.OperationsSchedules.AsQueryable()
            .Where(s => s.LayoutId == query.LayoutId)
            .Where(s => s.DeletedAt == null);

        if (query.IsActive.HasValue)
        {
            schedules = schedules.Where(s => s.IsActive == query.IsActive.Value);
        }

        var trains = schedules
            .OrderBy(s => s.EffectiveTime)
            .ThenBy(s => s.TrainSymbol)
            .ToList();

        var locomotives = trains.Select(t => new OperationsScheduleDto
        {
            Id = t.Id,
            TrainSymbol = t.TrainSymbol,
            Description = t.Description,
            EffectivePriority = t.EffectivePriority,
            EffectiveDate = t.EffectiveDate,
            EffectiveTime = t.EffectiveTime,
            DisplayTime = t.EffectiveTime ?? t.SchedOriginDepart,
            OriginCity = t.OriginCity,
            OriginState = t.OriginState,
            OriginTrackName = t.OriginTrackName,
            DestinationCity = t.DestinationCity,
            DestinationState = t.DestinationState,
            DestinationTrackName = t.DestinationTrackName,
            EquipmentType = t.EquipmentType,
            Tractive = t.Tractive,
            Length = t.Length,
            Tonnage = t.Tonnage,
            DriverName = t.DriverName,
            DriverPhone = t.DriverPhone,
            Status = t.Status,
            Scale = t.Scale,
            DispatchGroup = t.DispatchGroup,
            AlertMinutes = t.AlertGraceMinutes,
            OverrunMinutes = t.OverrunGraceMinutes,
            Notes = t.Notes,
            IsActive = t.IsActive,
            Dispatched = t.Dispatched,
            Deadhead = t.Deadhead,
            UseLastPoints = t.UseLastPoints,
            GenerateWaybill = t.GenerateWaybill,
            SchedOriginDepart = t.SchedOriginDepart,
            SchedTerminalArrive = t.SchedTerminalArrive,
            SchedAtTerminalDepart = t.SchedAtTerminalDepart,
            SchedArriveBreakfast = t.SchedArriveBreakfast,
            Weekdays = t.Weekdays
        }).ToList();

        return locomotives;
    }
}
