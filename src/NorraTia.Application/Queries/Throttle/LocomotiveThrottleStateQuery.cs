/*
 * Builds a read-only throttle view of one locomotive by merging four tenant-scoped lookups: the
 * rolling stock row, its decoder configuration, an active consist membership and its throttle
 * session. Only the locomotive is required. Each of the others may be missing, and the handler
 * then falls back to fixed defaults. The two private helpers turn string-keyed JSON maps into
 * int-keyed dictionaries. They drop keys that are not numbers, and they turn blank or malformed
 * JSON into an empty map instead of failing the query.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Throttle;

/// <summary>
/// Query to get the current throttle state of a locomotive.
/// Returns real-time throttle/function state from the ThrottleSession aggregate.
/// </summary>
public class GetLocomotiveThrottleStateQuery : IQuery<LocomotiveThrottleStateDto?>
{
    /// <summary>
    /// Every lookup filters on both ids, so a locomotive that belongs to another organization comes
    /// back as null, just like a missing one.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }
}

/// <summary>
/// DTO for locomotive throttle state with all control information.
/// </summary>
public class LocomotiveThrottleStateDto
{
    public Guid Id { get; set; }
    public string ReportingMark { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string? RoadName { get; set; }
    public string? DccAddress { get; set; }
    public bool HasSound { get; set; }

    // Throttle state
    public int CurrentSpeed { get; set; }
    /// <summary>
    /// "Stop" matches the fallback the handler uses when no throttle session exists.
    /// </summary>
    public string CurrentDirection { get; set; } = "Stop";
    public bool IsThrottleAcquired { get; set; }
    public string? ThrottleAcquiredBy { get; set; }
    public DateTime? ThrottleAcquiredAt { get; set; }

    // Function states (F0-F28) parsed from JSON dictionary
    public Dictionary<int, bool> FunctionStates { get; set; } = new();

    // Function labels (F0-F28) parsed from DecoderConfiguration JSON dictionary
    // Key = function number, Value = display name (e.g., "Headlight", "Bell")
    public Dictionary<int, string> FunctionLabels { get; set; } = new();

    // Maximum function number supported by the decoder
    public int MaxFunctionNumber { get; set; } = 28;

    // Odometer
    public decimal OdometerMiles { get; set; }

    // Configuration
    public int? TopSpeedScaleMph { get; set; }
    /// <summary>
    /// Null when the locomotive has no live decoder configuration.
    /// </summary>
    public int? AccelerationRate { get; set; }
    public int? DecelerationRate { get; set; }

    // Consist info
    public string? ConsistName { get; set; }
    /// <summary>
    /// Set only from a membership whose consist is active and not soft-deleted; otherwise all three
    /// consist fields stay null.
    /// </summary>
    public Guid? ConsistId { get; set; }
    public int? ConsistPosition { get; set; }
}

/// <summary>
/// Reads only. Every query uses AsNoTracking, so the entities it loads are never saved back through
/// this context.
/// </summary>
public class GetLocomotiveThrottleStateQueryHandler : IQueryHandler<GetLocomotiveThrottleStateQuery, LocomotiveThrottleStateDto?>
{
    private readonly IApplicationDbContext _context;

    public GetLocomotiveThrottleStateQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The four lookups are awaited one at a time, because a single EF Core context does not allow
    /// overlapping operations.
    /// </summary>
    public async Task<LocomotiveThrottleStateDto?> HandleAsync(
        GetLocomotiveThrottleStateQuery query,
        CancellationToken cancellationToken = default)
    {
        // Get the locomotive
        var locomotive = await _context.RollingStocks
            .AsNoTracking()
            .Where(r => r.Id == query.RollingStockId
                && r.OrganizationId == query.OrganizationId
                && r.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Covers a missing row, a row in another organization, and a soft-deleted row. The other
        // three lookups are skipped in these cases.
        if (locomotive == null)
        {
            return null;
        }

        // Get the decoder configuration for settings
        var decoderConfig = await _context.DecoderConfigurations
            .AsNoTracking()
            .Where(d => d.RollingStockId == query.RollingStockId
                && d.OrganizationId == query.OrganizationId
                && d.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Get consist membership - include Consist for name
        var consistMember = await _context.LocomotiveConsistMembers
            .AsNoTracking()
            .Include(m => m.Consist)
            .Where(m => m.RollingStockId == query.RollingStockId
                && m.OrganizationId == query.OrganizationId
                && m.DeletedAt == null
                && m.Consist != null
                && m.Consist.IsActive
                && m.Consist.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Get throttle session from aggregate table (single source of truth)
        var throttleSession = await _context.ThrottleSessions
            .AsNoTracking()
            .Where(s => s.RollingStockId == query.RollingStockId
                && s.OrganizationId == query.OrganizationId
                && s.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Parse function states from throttle session (single source of truth)
        var functionStates = ParseFunctionStates(throttleSession?.CurrentFunctionStates);

        // Parse function labels from decoder configuration
        var functionLabels = ParseFunctionLabels(decoderConfig?.FunctionLabelsJson);

        // With no throttle session, the speed is 0, the direction is "Stop" and IsThrottleAcquired
        // is false, since ThrottleAcquiredBy is null. With no decoder configuration,
        // MaxFunctionNumber is 28, the labels are empty and both rates are null. A null odometer
        // becomes 0.
        return new LocomotiveThrottleStateDto
        {
            Id = locomotive.Id,
            ReportingMark = locomotive.ReportingMark,
            RoadNumber = locomotive.RoadNumber,
            RoadName = locomotive.RoadName,
            DccAddress = locomotive.DccAddress,
            HasSound = locomotive.HasSound,

            // Throttle state from ThrottleSession aggregate
            CurrentSpeed = throttleSession?.CurrentSpeed ?? 0,
            CurrentDirection = throttleSession?.CurrentDirection ?? "Stop",
            FunctionStates = functionStates,
            FunctionLabels = functionLabels,
            MaxFunctionNumber = decoderConfig?.MaxFunctionNumber ?? 28,
            IsThrottleAcquired = !string.IsNullOrEmpty(throttleSession?.ThrottleAcquiredBy),
            ThrottleAcquiredBy = throttleSession?.ThrottleAcquiredBy,
            ThrottleAcquiredAt = throttleSession?.ThrottleAcquiredAt,

            // Odometer (on RollingStock domain entity)
            OdometerMiles = locomotive.OdometerMiles ?? 0,

            // Configuration from decoder and locomotive
            TopSpeedScaleMph = locomotive.TopSpeedScaleMph,
            AccelerationRate = decoderConfig?.AccelerationRate,
            DecelerationRate = decoderConfig?.DecelerationRate,

            // Consist info
            ConsistName = consistMember?.Consist?.Name,
            ConsistId = consistMember?.ConsistId,
            ConsistPosition = consistMember?.Position
        };
    }

    /// <summary>
    /// Converts the session's JSON to function number to on/off. For example,
    /// {"0":true,"1":false,"horn":true} becomes {0:true,1:false}, and "horn" is dropped.
    /// </summary>
    private static Dictionary<int, bool> ParseFunctionStates(string? json)
    {
        // A null, empty or whitespace-only value means no stored states.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<int, bool>();
        }

        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, bool>>(json);
            // The JSON literal null deserializes to a null dictionary instead of throwing, so it
            // needs its own check.
            if (dict == null)
            {
                return new Dictionary<int, bool>();
            }

            var result = new Dictionary<int, bool>();
            foreach (var kvp in dict)
            {
                if (int.TryParse(kvp.Key, out var functionNumber))
                {
                    // Uses the indexer instead of Add, so keys that parse to the same number, such
                    // as "1" and "01", do not throw; the one read last wins.
                    result[functionNumber] = kvp.Value;
                }
            }
            return result;
        }
        catch (JsonException)
        {
            // Malformed JSON, or a value that is not a boolean such as {"0":"on"}, discards the
            // whole map rather than keeping the entries that did parse.
            return new Dictionary<int, bool>();
        }
    }

    /// <summary>
    /// Same conversion for display labels, taken from the decoder configuration instead of the
    /// session.
    /// </summary>
    private static Dictionary<int, string> ParseFunctionLabels(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<int, string>();
        }

        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict == null)
            {
                return new Dictionary<int, string>();
            }

            var result = new Dictionary<int, string>();
            foreach (var kvp in dict)
            {
                // Also drops blank labels. {"0":"Headlight","1":"  ","x":"Bell"} yields only
                // {0:"Headlight"}.
                if (int.TryParse(kvp.Key, out var functionNumber)
                    && !string.IsNullOrWhiteSpace(kvp.Value))
                {
                    result[functionNumber] = kvp.Value;
                }
            }
            return result;
        }
        catch (JsonException)
        {
            // A non-string value such as {"0":5} throws JsonException here, so the result is an
            // empty label map.
            return new Dictionary<int, string>();
        }
    }
}
