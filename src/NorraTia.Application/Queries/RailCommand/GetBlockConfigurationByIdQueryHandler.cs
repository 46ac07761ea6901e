/*
 * Loads one block-segment switchboard cell for the current tenant and turns it into a
 * BlockConfigurationDto. The cell's columns are copied first. The cell's ConfigJson is then parsed
 * with JsonDocument, and the typed helper methods at the bottom read optional properties from it,
 * falling back to null, 0 or false when a property is missing or of the wrong JSON kind. A missing
 * tenant and a missing cell both return null, so callers cannot tell the two apart.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetBlockConfigurationByIdQueryHandler : IQueryHandler<GetBlockConfigurationByIdQuery, BlockConfigurationDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetBlockConfigurationByIdQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<BlockConfigurationDto?> HandleAsync(
        GetBlockConfigurationByIdQuery query,
        CancellationToken cancellationToken = default)
    {
        // A request without a current tenant is treated as "not found" rather than an error, and
        // the database is never queried.
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
            return null;

        // The cell must match the id, belong to the caller's organization, be flagged as a block
        // segment and not be soft-deleted (DeletedAt still null); any other cell yields null.
        var cell = await _context.SwitchboardCells
            .FirstOrDefaultAsync(
                c => c.Id == query.CellId
                     && c.OrganizationId == tenantId.Value
                     && c.IsBlockSegment
                     && c.DeletedAt == null,
                cancellationToken);

        if (cell is null)
            return null;

        // The column values are set first, so they survive even if the JSON step below is skipped
        // or fails.
        var dto = new BlockConfigurationDto
        {
            CellId = cell.Id,
            GraphNodeId = cell.GraphNodeId,
            BlockName = cell.Name ?? $"Block",
            TrackClass = cell.TrackClass,
            SpanWidth = cell.SpanWidth,
            Col = cell.Col,
            Row = cell.Row,
            ConfigJson = cell.ConfigJson
        };

        // Deserialize ConfigJson to populate config-driven fields
        if (!string.IsNullOrWhiteSpace(cell.ConfigJson))
        {
            try
            {
                // Only Parse throws JsonException here, and it does so before any field below is
                // assigned, so malformed JSON leaves only the column-based values.
                using var doc = JsonDocument.Parse(cell.ConfigJson);
                var root = doc.RootElement;

                // GetStringProp returns null for a non-string value too, so "direction": 5 also
                // falls back to "Bidirectional".
                dto.Direction = GetStringProp(root, "direction") ?? "Bidirectional";
                dto.LengthUnit = GetStringProp(root, "lengthUnit") ?? "Inches";
                dto.TotalLength = GetDoubleProp(root, "totalLength");
                dto.FoulLengthEndA = GetDoubleProp(root, "foulLengthEndA");
                dto.FoulLengthEndB = GetDoubleProp(root, "foulLengthEndB");
                // Missing lengths read as 0. For example, total 120 with foul lengths 10 and 15
                // gives 95, while total 20 with 15 and 10 would give -5 and is clamped to 0.
                dto.UsableLength = Math.Max(0, dto.TotalLength - dto.FoulLengthEndA - dto.FoulLengthEndB);
                dto.IsElectrified = GetBoolProp(root, "isElectrified");
                dto.IsTerminalStation = GetBoolProp(root, "isTerminalStation");
                dto.IsCriticalSection = GetBoolProp(root, "isCriticalSection");

                // Speed limits
                if (root.TryGetProperty("speedLimits", out var speedEl))
                {
                    dto.MaxSpeedMph = GetIntProp(speedEl, "maxSpeedMph");
                    dto.RestrictedSpeedMph = GetIntProp(speedEl, "restrictedSpeedMph");
                }

                // Detection method indicators
                if (root.TryGetProperty("sensors", out var sensors)
                    && sensors.ValueKind == JsonValueKind.Array)
                {
                    // SensorCount and HasDetection are assigned only when "sensors" is an array;
                    // otherwise they keep whatever the DTO starts with.
                    dto.SensorCount = sensors.GetArrayLength();
                    dto.HasDetection = dto.SensorCount > 0;
                }

                if (root.TryGetProperty("markers", out var markers)
                    && markers.ValueKind == JsonValueKind.Array)
                {
                    dto.MarkerCount = markers.GetArrayLength();
                }

                // Signals summary
                var signalCount = 0;
                // SignalCount ranges from 0 to 2, one for each end whose "enabled" is the JSON
                // literal true, and it is written even when "signals" is absent.
                if (root.TryGetProperty("signals", out var signals))
                {
                    if (signals.TryGetProperty("endA", out var endA) && GetBoolProp(endA, "enabled"))
                        signalCount++;
                    if (signals.TryGetProperty("endB", out var endB) && GetBoolProp(endB, "enabled"))
                        signalCount++;
                }
                dto.SignalCount = signalCount;

                // Display settings
                if (root.TryGetProperty("display", out var display))
                {
                    // These fallback colors apply only when a "display" object exists; without it,
                    // the color fields are left untouched.
                    dto.OccupiedColor = GetStringProp(display, "occupiedColor") ?? "#ef4444";
                    dto.UnoccupiedColor = GetStringProp(display, "unoccupiedColor") ?? "#22c55e";
                }
            }
            catch (JsonException)
            {
                // Malformed JSON — continue with defaults, ConfigJson still available
            }
        }

        return dto;
    }

    private static string? GetStringProp(JsonElement element, string name)
    {
        // Returns null both when the property is absent and when it holds a number, bool or null.
        return element.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    private static double GetDoubleProp(JsonElement element, string name)
    {
        // A missing or non-numeric value returns 0, which cannot be told apart from an explicit 0.
        return element.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number
            ? prop.GetDouble()
            : 0;
    }

    private static int? GetIntProp(JsonElement element, string name)
    {
        // Returns null when the property is absent or not a number, which lets callers tell "no
        // limit given" apart from a value.
        return element.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number
            ? prop.GetInt32()
            : null;
    }

    private static bool GetBoolProp(JsonElement element, string name)
    {
        // Only the JSON literal true counts; false, null, a missing property or the string "true"
        // all give false.
        return element.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.True;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
