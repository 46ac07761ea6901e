using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Throttle;

/// <summary>
/// Query to get speed profile for a decoder configuration.
/// </summary>
public class GetDecoderSpeedProfileQuery : IQuery<DecoderSpeedProfileDto>
{
    /// <summary>Organization ID.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Rolling stock ID of the locomotive.</summary>
    public Guid RollingStockId { get; set; }
}

/// <summary>
/// DTO for decoder speed profile.
/// </summary>
public class DecoderSpeedProfileDto
{
    /// <summary>Decoder configuration ID (empty if no config exists yet).</summary>
    public Guid DecoderConfigurationId { get; set; }

    /// <summary>Rolling stock ID.</summary>
    public Guid RollingStockId { get; set; }

    /// <summary>Locomotive reporting mark.</summary>
    public string? ReportingMark { get; set; }

    /// <summary>Road name.</summary>
    public string? RoadName { get; set; }

    /// <summary>Road number.</summary>
    public string? RoadNumber { get; set; }

    /// <summary>Decoder family (e.g., "TSU-1400").</summary>
    public string? DecoderFamily { get; set; }

    /// <summary>Specific decoder model name.</summary>
    public string? DecoderModel { get; set; }

    /// <summary>Motor start voltage (CV2).</summary>
    public int? StartVoltage { get; set; }

    /// <summary>Midpoint voltage (CV6).</summary>
    public int? MidVoltage { get; set; }

    /// <summary>Maximum voltage (CV5).</summary>
    public int? MaxVoltage { get; set; }

    /// <summary>Acceleration rate factor (CV3).</summary>
    public int? AccelerationRate { get; set; }

    /// <summary>Deceleration rate factor (CV4).</summary>
    public int? DecelerationRate { get; set; }

    /// <summary>Speed table selection (CV25 bit 4).</summary>
    public int? SpeedTableSelection { get; set; }

    /// <summary>Speed step mode.</summary>
    public int SpeedStepMode { get; set; } = 28;

    /// <summary>Speed table enabled (CV29 bit 4).</summary>
    public bool? SpeedTableEnabled { get; set; }

    /// <summary>BackEMF enabled (CV29 bit 0).</summary>
    public bool? BackEMFEnabled { get; set; }

    /// <summary>Speed table, 28 entries mapping step to DCC speed value.</summary>
    public List<int> SpeedTable { get; set; } = new();

    /// <summary>JMRI measured speed profile.</summary>
    public List<SpeedMeasurement>? JmriSpeedProfile { get; set; }

    /// <summary>When last programmed to the decoder.</summary>
    public DateTime? LastProgrammedAt { get; set; }

    /// <summary>When last synced with JMRI.</summary>
    public DateTime? LastSyncedWithJmri { get; set; }
}

/// <summary>
/// A single speed measurement from a JMRI speed profile.
/// </summary>
public class SpeedMeasurement
{
    /// <summary>Speed step.</summary>
    public int SpeedStep { get; set; }

    /// <summary>Measured speed in MPH.</summary>
    public decimal MeasuredSpeedMph { get; set; }
}

/// <summary>
/// Handler for GetDecoderSpeedProfileQuery.
/// </summary>
public class GetDecoderSpeedProfileQueryHandler : IQueryHandler<GetDecoderSpeedProfileQuery, DecoderSpeedProfileDto>
{
    private readonly IApplicationDbContext _context;

    public GetDecoderSpeedProfileQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns null only when no live locomotive exists for the organization. Otherwise it always
    /// returns a profile, using defaults when no decoder configuration is stored.
    /// </summary>
    public async Task<DecoderSpeedProfileDto?> HandleAsync(
        GetDecoderSpeedProfileQuery query,
        CancellationToken cancellationToken = default)
    {
        // Verify locomotive exists
        var locomotive = await _context.RollingStocks
            .AsNoTracking()
            .Where(r => r.Id == query.RollingStockId && r.OrganizationId == query.OrganizationId && r.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (locomotive == null)
            return null;

        // Get decoder configuration
        var decoderConfig = await _context.DecoderConfigurations
            .AsNoTracking()
            .Where(d => d.RollingStockId == query.RollingStockId && d.OrganizationId == query.OrganizationId && d.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // The default profile keeps DecoderConfigurationId empty and JmriSpeedProfile null,
        // marking it as unsaved.
        if (decoderConfig == null)
        {
            // Return empty profile with locomotive info
            return new DecoderSpeedProfileDto
            {
                RollingStockId = locomotive.Id,
                ReportingMark = locomotive.ReportingMark,
                RoadName = locomotive.RoadName,
                RoadNumber = locomotive.RoadNumber,
                SpeedStepMode = 28,
                SpeedTable = GenerateLinearSpeedTable()
            };
        }

        // Parse speed table JSON
        var speedTable = ParseSpeedTable(decoderConfig.SpeedTableJson);

        // Parse JMRI speed profile JSON
        var jmriProfile = ParseJmriSpeedProfile(decoderConfig.JmriSpeedProfileJson);

        // A damaged speed table falls back to linear and a damaged JMRI profile to null,
        // independently of each other.
        return new DecoderSpeedProfileDto
        {
            DecoderConfigurationId = decoderConfig.Id,
            RollingStockId = locomotive.Id,
            ReportingMark = locomotive.ReportingMark,
            RoadName = locomotive.RoadName,
            RoadNumber = locomotive.RoadNumber,
            DecoderFamily = decoderConfig.DecoderFamily,
            DecoderModel = decoderConfig.DecoderModel,
            StartVoltage = decoderConfig.StartVoltage,
            MidVoltage = decoderConfig.MidVoltage,
            MaxVoltage = decoderConfig.MaxVoltage,
            AccelerationRate = decoderConfig.AccelerationRate,
            DecelerationRate = decoderConfig.DecelerationRate,
            SpeedTableSelection = decoderConfig.SpeedTableSelection,
            SpeedStepMode = decoderConfig.SpeedStepMode,
            SpeedTableEnabled = decoderConfig.SpeedTableEnabled,
            BackEMFEnabled = decoderConfig.BackEMFEnabled,
            SpeedTable = speedTable,
            JmriSpeedProfile = jmriProfile,
            LastProgrammedAt = decoderConfig.LastProgrammedAt,
            LastSyncedWithJmri = decoderConfig.LastSyncedWithJmri
        };
    }

    /// <summary>
    /// Parses the JSON-serialized 28-entry speed table, returning a linear fallback
    /// when the raw value is missing or corrupt.
    /// </summary>
    private static List<int> ParseSpeedTable(string? json)
    {
        // Null, empty or whitespace text skips the parser and uses the linear table.
        if (string.IsNullOrWhiteSpace(json))
            return GenerateLinearSpeedTable();

        try
        {
            var parsed = JsonSerializer.Deserialize<List<int>>(json);
            // Only a 28-entry list is accepted. A JSON null or any other length falls back to the
            // linear table.
            if (parsed is { Count: 28 })
                return parsed;
        }
        catch (JsonException)
        {
            // fall through to linear default
        }

        return GenerateLinearSpeedTable();
    }

    /// <summary>Generates a linear 28-entry speed table from 9 to 255.</summary>
    private static List<int> GenerateLinearSpeedTable()
    {
        // Spreads 28 steps evenly from 9 at index 0 to 255 at index 27. For example, index 1 gives
        // 18.11, rounded to 18, and index 27 gives exactly 255.
        var table = new List<int>(28);
        for (var i = 0; i < 28; i++)
            table.Add((int)Math.Round(9.0 + (246.0 * i) / 27.0));
        return table;
    }

    /// <summary>
    /// Parses JMRI speed profile JSON into a list of measurements.
    /// </summary>
    private static List<SpeedMeasurement>? ParseJmriSpeedProfile(string? json)
    {
        // Unlike the speed table, there is no generated default here: a missing measured profile
        // stays null.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            // A JSON null literal also yields null. Entries are not checked for count or order, so
            // the list is returned as stored.
            return JsonSerializer.Deserialize<List<SpeedMeasurement>>(json);
        }
        catch (JsonException)
        {
            // Malformed JSON is reported the same way as a missing profile.
            return null;
        }
    }
}
