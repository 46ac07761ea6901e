/*
 * Builds a summary row for each block-segment switchboard cell on one layout's panels in the
 * current tenant, leaving out soft-deleted panels and cells. Two queries run in order: first the
 * panel ids, then the cells whose PanelId is in that list, so an empty panel list returns before
 * the second query runs. Each cell's ConfigJson is deserialized into the private JSON models to
 * fill the length, speed, sensor, signal and colour fields. CalculateCompleteness then scores the
 * filled DTO, and the list is sorted by block name.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class ListBlockConfigurationsQueryHandler : IQueryHandler<ListBlockConfigurationsQuery, List<BlockConfigurationDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListBlockConfigurationsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    /// <summary>
    /// Shared by every call; case-insensitive matching lets ConfigJson keys in either camelCase or
    /// PascalCase bind to the model properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public async Task<List<BlockConfigurationDto>> HandleAsync(ListBlockConfigurationsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no tenant in scope the handler returns an empty list instead of an error.
        if (!tenantId.HasValue) return new();

        // Get all panels for this layout
        var panels = await _context.SwitchboardPanels
            .Where(p => p.LayoutId == query.LayoutId && p.OrganizationId == tenantId!.Value && p.DeletedAt == null)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        if (panels.Count == 0) return new();

        // Get all cells that are block segments
        var blockCells = await _context.SwitchboardCells
            .Where(c => panels.Contains(c.PanelId) && c.OrganizationId == tenantId!.Value && c.IsBlockSegment && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var dtos = new List<BlockConfigurationDto>();

        foreach (var cell in blockCells)
        {
            // Name falls back to "Block", which CalculateCompleteness treats as not filled in.
            var dto = new BlockConfigurationDto
            {
                CellId = cell.Id,
                GraphNodeId = cell.GraphNodeId,
                BlockName = cell.Name ?? "Block",
                TrackClass = cell.TrackClass,
                SpanWidth = cell.SpanWidth,
                Col = cell.Col,
                Row = cell.Row,
                ConfigJson = cell.ConfigJson
            };

            // Parse ConfigJson for summary fields
            if (!string.IsNullOrWhiteSpace(cell.ConfigJson))
            {
                // Malformed JSON is swallowed, so the dto keeps only the cell columns and default
                // summary fields; the cell still appears in the result.
                try
                {
                    var config = JsonSerializer.Deserialize<BlockConfigJson>(cell.ConfigJson, JsonOptions);
                    if (config != null)
                    {
                        dto.Direction = config.Direction ?? "Bidirectional";
                        dto.LengthUnit = config.LengthUnit ?? "Inches";
                        dto.TotalLength = config.TotalLength;
                        dto.FoulLengthEndA = config.FoulLengthEndA;
                        dto.FoulLengthEndB = config.FoulLengthEndB;
                        // Usable length is the total minus both foul lengths, floored at zero: 100
                        // with fouls of 10 and 15 gives 75, while 20 with fouls of 15 and 15 gives
                        // 0 instead of -10.
                        dto.UsableLength = Math.Max(0, config.TotalLength - config.FoulLengthEndA - config.FoulLengthEndB);
                        dto.MaxSpeedMph = config.SpeedLimits?.MaxSpeedMph;
                        dto.RestrictedSpeedMph = config.SpeedLimits?.RestrictedSpeedMph;
                        dto.SensorCount = config.Sensors?.Count ?? 0;
                        dto.MarkerCount = config.Markers?.Count ?? 0;
                        // HasDetection is true only when at least one sensor entry is present; the
                        // sensor contents are not inspected.
                        dto.HasDetection = (config.Sensors?.Count ?? 0) > 0;
                        dto.IsElectrified = config.IsElectrified;
                        dto.IsTerminalStation = config.IsTerminalStation;
                        dto.IsCriticalSection = config.IsCriticalSection;
                        dto.OccupiedColor = config.Display?.OccupiedColor ?? "#ef4444";
                        dto.UnoccupiedColor = config.Display?.UnoccupiedColor ?? "#22c55e";

                        // The signal count ranges from 0 to 2, one for each end whose Enabled flag
                        // is true; a missing Signals or end object counts as disabled.
                        var signalCount = 0;
                        if (config.Signals?.EndA?.Enabled == true) signalCount++;
                        if (config.Signals?.EndB?.Enabled == true) signalCount++;
                        dto.SignalCount = signalCount;
                    }
                }
                catch (JsonException) { }
            }

            dto.ConfigCompleteness = CalculateCompleteness(dto);
            dtos.Add(dto);
        }

        // Sorting happens in memory after the per-cell parse, ordering by BlockName with the
        // default string comparer.
        return dtos.OrderBy(b => b.BlockName).ToList();
    }

    /// <summary>
    /// Scores eight equally weighted checks and returns the percentage rounded to an integer. A
    /// renamed block with a track class, a positive length and one enabled signal, but no speed,
    /// sensors or flags, fills 5 of 8 (direction included). That gives 62.5, which Math.Round's
    /// round-half-to-even turns into 62.
    /// </summary>
    private static int CalculateCompleteness(BlockConfigurationDto dto)
    {
        var total = 8;
        var filled = 0;
        if (!string.IsNullOrWhiteSpace(dto.BlockName) && dto.BlockName != "Block") filled++;
        if (dto.TrackClass.HasValue) filled++;
        if (dto.TotalLength > 0) filled++;
        // The pattern match is false for a null speed as well as for zero or a negative value.
        if (dto.MaxSpeedMph is > 0) filled++;
        if (dto.HasDetection) filled++;
        if (dto.SignalCount > 0) filled++;
        // Direction always counts, including the Bidirectional default
        filled++;
        if (dto.IsElectrified || dto.IsTerminalStation || dto.IsCriticalSection) filled++;
        return (int)Math.Round(filled * 100.0 / total);
    }

    // Lightweight JSON models for summary parsing
    private sealed class BlockConfigJson
    {
        public string? Name { get; set; }
        public string? Direction { get; set; }
        public string? LengthUnit { get; set; }
        public double TotalLength { get; set; }
        public double FoulLengthEndA { get; set; }
        public double FoulLengthEndB { get; set; }
        public bool IsElectrified { get; set; }
        public bool IsTerminalStation { get; set; }
        public bool IsCriticalSection { get; set; }
        public SpeedLimitsJson? SpeedLimits { get; set; }
        public SignalsJson? Signals { get; set; }
        /// <summary>
        /// Sensors and Markers bind as untyped lists because only their counts are read.
        /// </summary>
        public List<object>? Sensors { get; set; }
        public List<object>? Markers { get; set; }
        public DisplayJson? Display { get; set; }
    }

    private sealed class SpeedLimitsJson
    {
        /// <summary>
        /// Nullable, so an absent speed value stays null in the dto instead of becoming 0.
        /// </summary>
        public int? MaxSpeedMph { get; set; }
        public int? RestrictedSpeedMph { get; set; }
    }

    private sealed class SignalsJson
    {
        public SignalEndJson? EndA { get; set; }
        public SignalEndJson? EndB { get; set; }
    }

    private sealed class SignalEndJson
    {
        public bool Enabled { get; set; }
    }

    private sealed class DisplayJson
    {
        public string? OccupiedColor { get; set; }
        public string? UnoccupiedColor { get; set; }
    }
}
