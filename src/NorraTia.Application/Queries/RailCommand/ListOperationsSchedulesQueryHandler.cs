/*
 * Lists the operations schedules of one layout for the current tenant as DTOs, with at most three
 * database queries. Schedules are filtered by layout, tenant and soft delete, plus the active flag
 * when one is given, and then sorted. Their ids drive a grouped count of assigned trains, and
 * their start and destination block ids drive one name lookup. The results are joined in memory,
 * and DeserializeSteps parses each schedule's Metadata JSON into steps.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Queries.RailCommand;

public class ListOperationsSchedulesQueryHandler : IQueryHandler<ListOperationsSchedulesQuery, List<OperationsScheduleDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListOperationsSchedulesQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<OperationsScheduleDto>> HandleAsync(ListOperationsSchedulesQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no current tenant nothing is queried and the caller gets an empty list.
        if (tenantId is null)
            return new List<OperationsScheduleDto>();

        var dbQuery = _context.OperationsSchedules
            .Where(s => s.LayoutId == query.LayoutId && s.OrganizationId == tenantId.Value && s.DeletedAt == null);

        // A null IsActive applies no filter, while true or false keeps only schedules with that
        // flag.
        if (query.IsActive is bool active)
            dbQuery = dbQuery.Where(s => s.IsActive == active);

        // Active schedules come first, then lower Priority, then Name, so (inactive, 1, "A"),
        // (active, 2, "B") and (active, 2, "A") come out as active "A", active "B", inactive "A".
        var schedules = await dbQuery
            .OrderByDescending(s => s.IsActive)
            .ThenBy(s => s.Priority)
            .ThenBy(s => s.Name)
            .ToListAsync(cancellationToken);

        // These ids restrict the train count query to the schedules just loaded.
        var scheduleIds = schedules.Select(s => s.Id).ToList();

        // Counts of non-deleted trains assigned to each schedule.
        var trainCounts = await _context.Trains
            .Where(t => t.CurrentScheduleId != null
                && scheduleIds.Contains(t.CurrentScheduleId.Value)
                && t.OrganizationId == tenantId.Value
                && t.DeletedAt == null)
            .GroupBy(t => t.CurrentScheduleId!.Value)
            .Select(g => new { ScheduleId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ScheduleId, x => x.Count, cancellationToken);

        // Bulk-fetch start/destination block names in one query.
        var blockIds = schedules
            .SelectMany(s => new[] { s.StartBlockId, s.DestinationBlockId })
            .Where(id => id.HasValue).Select(id => id!.Value)
            .Distinct().ToList();

        // The query is skipped when no schedule has a start or destination block. A node with no
        // Name shows its NodeType text instead, and a deleted or missing node leaves the DTO's
        // block name null.
        Dictionary<Guid, string> blockNames = blockIds.Count > 0
            ? await _context.LayoutGraphNodes
                .Where(n => blockIds.Contains(n.Id) && n.DeletedAt == null)
                .ToDictionaryAsync(n => n.Id, n => n.Name ?? n.NodeType.ToString(), cancellationToken)
            : new Dictionary<Guid, string>();

        return schedules.Select(s => new OperationsScheduleDto
        {
            Id = s.Id,
            LayoutId = s.LayoutId,
            Name = s.Name,
            Description = s.Description,
            ScheduleType = s.ScheduleType,
            StartBlockId = s.StartBlockId,
            StartBlockName = s.StartBlockId.HasValue && blockNames.TryGetValue(s.StartBlockId.Value, out var sn) ? sn : null,
            DestinationBlockId = s.DestinationBlockId,
            DestinationBlockName = s.DestinationBlockId.HasValue && blockNames.TryGetValue(s.DestinationBlockId.Value, out var dn) ? dn : null,
            Priority = s.Priority,
            IsActive = s.IsActive,
            DwellTimeSeconds = s.DwellTime,
            StartTime = s.StartTime,
            WatchdogTimeout = s.WatchdogTimeout,
            MaxRetries = s.MaxRetries,
            AssignedTrainCount = trainCounts.TryGetValue(s.Id, out var count) ? count : 0,
            LastExecutedAt = s.LastExecuted,
            ExecutionCount = s.ExecutionCount,
            Steps = DeserializeSteps(s.Metadata),
            CreatedAt = s.CreatedAt
        }).ToList();
    }

    /// <summary>
    /// Returns a new empty list for null or whitespace metadata, for a JSON null and for malformed
    /// JSON, so the caller never gets null.
    /// </summary>
    internal static List<ScheduleStepDto> DeserializeSteps(string? metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata))
            return new List<ScheduleStepDto>();

        try
        {
            // Property names match regardless of case.
            return JsonSerializer.Deserialize<List<ScheduleStepDto>>(metadata, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new List<ScheduleStepDto>();
        }
        catch
        {
            // Metadata that doesn't parse yields no steps instead of
            // failing the whole list.
            return new List<ScheduleStepDto>();
        }
    }
}
