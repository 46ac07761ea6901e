using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Throttle;

/// <summary>
/// Query to get decoder configuration for a locomotive.
/// </summary>
public class GetDecoderConfigurationQuery : IQuery<DecoderConfigurationDto>
{
    /// <summary>Organization ID.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>The locomotive's rolling stock ID.</summary>
    public Guid RollingStockId { get; set; }
}

/// <summary>
/// DTO for decoder configuration.
/// </summary>
public class DecoderConfigurationDto
{
    /// <summary>Decoder configuration ID (empty if no config exists).</summary>
    public Guid DecoderConfigurationId { get; set; }

    /// <summary>Rolling stock ID.</summary>
    public Guid RollingStockId { get; set; }

    /// <summary>Reporting mark.</summary>
    public string? ReportingMark { get; set; }

    /// <summary>Road name.</summary>
    public string? RoadName { get; set; }

    /// <summary>Road number.</summary>
    public string? RoadNumber { get; set; }

    /// <summary>Decoder family (e.g., "TSU-1400").</summary>
    public string? DecoderFamily { get; set; }

    /// <summary>Decoder model name.</summary>
    public string? DecoderModel { get; set; }

    /// <summary>Installation notes.</summary>
    public string? DecoderComment { get; set; }

    /// <summary>Decoder manufacturer ID.</summary>
    public int? ManufacturerId { get; set; }

    /// <summary>Decoder version.</summary>
    public int? DecoderVersion { get; set; }

    /// <summary>Maximum function number.</summary>
    public int MaxFunctionNumber { get; set; } = 28;

    // Addressing

    /// <summary>Primary address (CV1).</summary>
    public int? PrimaryAddress { get; set; }

    /// <summary>Extended address.</summary>
    public int? ExtendedAddress { get; set; }

    /// <summary>Whether using long address mode.</summary>
    public bool IsLongAddress { get; set; }

    /// <summary>Active address (extended if long, primary if short).</summary>
    public int? ActiveAddress => IsLongAddress ? ExtendedAddress : PrimaryAddress;

    /// <summary>Consist address (CV19).</summary>
    public int? ConsistAddress { get; set; }

    /// <summary>Consist direction reversed.</summary>
    public bool? ConsistDirection { get; set; }

    // Speed profile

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

    /// <summary>Speed step mode (14, 28, or 128).</summary>
    public int SpeedStepMode { get; set; } = 28;

    /// <summary>Speed table enabled (CV29 bit 4).</summary>
    public bool? SpeedTableEnabled { get; set; }

    /// <summary>BackEMF enabled (CV29 bit 0).</summary>
    public bool? BackEMFEnabled { get; set; }

    /// <summary>
    /// Speed table with 28 entries; a linear table when none is stored.
    /// </summary>
    public List<int> SpeedTable { get; set; } = new();

    // Decoder-specific CVs (stored as JSON)

    /// <summary>CV values beyond the primary CV1-29 range.</summary>
    public Dictionary<int, int> CvValues { get; set; } = new();

    /// <summary>F-key to label mapping. Keys are function numbers, values are labels.</summary>
    public Dictionary<int, string> FunctionLabels { get; set; } = new();

    /// <summary>F-key to "Lockable" mapping.</summary>
    public Dictionary<int, bool> FunctionLockable { get; set; } = new();

    /// <summary>F-key to "ButtonVisible" mapping.</summary>
    public Dictionary<int, bool> FunctionVisible { get; set; } = new();

    /// <summary>Sound select to label mapping. Keys are sound indices, values are labels.</summary>
    public Dictionary<int, string> SoundLabels { get; set; } = new();

    // DC operation

    /// <summary>Configuration byte (CV29).</summary>
    public int? ConfigurationByte { get; set; }

    /// <summary>DC operation enabled.</summary>
    public bool? DCEnabled { get; set; }

    // JMRI integration

    /// <summary>JMRI roster entry ID.</summary>
    public string? JmriRosterId { get; set; }

    /// <summary>JMRI sync status.</summary>
    public string? JmriSyncStatus { get; set; }

    /// <summary>When last synced with JMRI roster.</summary>
    public DateTime? LastSyncedWithJmri { get; set; }

    // Programming history

    /// <summary>When last programmed.</summary>
    public DateTime? LastProgrammedAt { get; set; }

    /// <summary>Programming notes.</summary>
    public string? ProgrammingNotes { get; set; }
}

/// <summary>
/// Handler for GetDecoderConfigurationQuery.
/// </summary>
public class GetDecoderConfigurationQueryHandler : IQueryHandler<GetDecoderConfigurationQuery, DecoderConfigurationDto>
{
    private readonly IApplicationDbContext _context;

    public GetDecoderConfigurationQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns null only when the locomotive is missing, soft-deleted or in another organization. A
    /// locomotive with no stored decoder settings still gets a filled DTO.
    /// </summary>
    public async Task<DecoderConfigurationDto?> HandleAsync(
        GetDecoderConfigurationQuery query,
        CancellationToken cancellationToken = default)
    {
        // Verify locomotive exists
        var locomotive = await _context.RollingStocks
            .AsNoTracking()
            .Where(r => r.Id == query.RollingStockId && r.OrganizationId == query.OrganizationId && r.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Null here tells callers the locomotive itself was not found, which differs from a
        // locomotive that simply has no configuration.
        if (locomotive == null)
            return null;

        // Get decoder configuration
        var decoderConfig = await _context.DecoderConfigurations
            .AsNoTracking()
            .Where(d => d.RollingStockId == query.RollingStockId && d.OrganizationId == query.OrganizationId && d.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // With no stored configuration, DecoderConfigurationId stays Guid.Empty. That empty id is
        // how callers tell defaults apart from saved settings; only the locomotive identity,
        // 28-step mode and a linear table are set.
        if (decoderConfig == null)
        {
            // Return empty configuration with locomotive info
            return new DecoderConfigurationDto
            {
                RollingStockId = locomotive.Id,
                ReportingMark = locomotive.ReportingMark,
                RoadName = locomotive.RoadName,
                RoadNumber = locomotive.RoadNumber,
                // Default values
                SpeedStepMode = 28,
                SpeedTable = GenerateLinearSpeedTable()
            };
        }

        // Every JSON column is parsed leniently. Missing or malformed text gives a default (a
        // linear table or an empty map) rather than an exception, so one damaged column never
        // blocks the rest.
        return new DecoderConfigurationDto
        {
            DecoderConfigurationId = decoderConfig.Id,
            RollingStockId = locomotive.Id,
            ReportingMark = locomotive.ReportingMark,
            RoadName = locomotive.RoadName,
            RoadNumber = locomotive.RoadNumber,
            DecoderFamily = decoderConfig.DecoderFamily,
            DecoderModel = decoderConfig.DecoderModel,
            DecoderComment = decoderConfig.DecoderComment,
            ManufacturerId = decoderConfig.ManufacturerId,
            DecoderVersion = decoderConfig.DecoderVersion,
            MaxFunctionNumber = decoderConfig.MaxFunctionNumber,
            PrimaryAddress = decoderConfig.PrimaryAddress,
            ExtendedAddress = decoderConfig.ExtendedAddress,
            IsLongAddress = decoderConfig.IsLongAddress,
            ConsistAddress = decoderConfig.ConsistAddress,
            ConsistDirection = decoderConfig.ConsistDirection,
            StartVoltage = decoderConfig.StartVoltage,
            MidVoltage = decoderConfig.MidVoltage,
            MaxVoltage = decoderConfig.MaxVoltage,
            AccelerationRate = decoderConfig.AccelerationRate,
            DecelerationRate = decoderConfig.DecelerationRate,
            SpeedTableSelection = decoderConfig.SpeedTableSelection,
            SpeedStepMode = decoderConfig.SpeedStepMode,
            SpeedTableEnabled = decoderConfig.SpeedTableEnabled,
            BackEMFEnabled = decoderConfig.BackEMFEnabled,
            SpeedTable = ParseSpeedTable(decoderConfig.SpeedTableJson),
            ConfigurationByte = decoderConfig.ConfigurationByte,
            DCEnabled = decoderConfig.DCEnabled,
            CvValues = ParseCvValues(decoderConfig.CvValuesJson),
            FunctionLabels = ParseStringDictionary(decoderConfig.FunctionLabelsJson),
            FunctionLockable = ParseBoolDictionary(decoderConfig.FunctionLockableJson),
            FunctionVisible = ParseBoolDictionary(decoderConfig.FunctionVisibleJson),
            SoundLabels = ParseStringDictionary(decoderConfig.SoundLabelsJson),
            JmriRosterId = decoderConfig.JmriRosterId,
            JmriSyncStatus = decoderConfig.JmriSyncStatus,
            LastSyncedWithJmri = decoderConfig.LastSyncedWithJmri,
            LastProgrammedAt = decoderConfig.LastProgrammedAt,
            ProgrammingNotes = decoderConfig.ProgrammingNotes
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
            // Only a list of exactly 28 entries is accepted. A JSON null, or a table of any other
            // length such as 14 or 128, falls back to the linear table.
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
        // Spreads 28 steps evenly from 9 at index 0 to 255 at index 27, about 9.11 per step. For
        // example, index 1 gives 18.11, rounded to 18, and index 13 gives 127.44, rounded to 127.
        var table = new List<int>(28);
        for (var i = 0; i < 28; i++)
            table.Add((int)Math.Round(9.0 + (246.0 * i) / 27.0));
        return table;
    }

    /// <summary>
    /// JSON object keys are always strings, so the map is read with string keys and converted. Keys
    /// that are not integers, such as "abc", are dropped without error.
    /// </summary>
    private static Dictionary<int, int> ParseCvValues(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<int, int>();
        try
        {
            // A JSON null deserializes to null and falls through to an empty map.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, int>>(json);
            if (parsed is not null)
                return parsed.Where(kv => int.TryParse(kv.Key, out _)).ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
        }
        catch (JsonException) { }
        return new Dictionary<int, int>();
    }

    /// <summary>
    /// Same key handling as the CV map: non-numeric function or sound keys are skipped, and bad
    /// JSON gives an empty map.
    /// </summary>
    private static Dictionary<int, string> ParseStringDictionary(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<int, string>();
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (parsed is not null)
                return parsed.Where(kv => int.TryParse(kv.Key, out _)).ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
        }
        catch (JsonException) { }
        return new Dictionary<int, string>();
    }

    /// <summary>
    /// Values must be JSON true or false. Anything else raises JsonException and the whole map
    /// comes back empty, not just the bad entry.
    /// </summary>
    private static Dictionary<int, bool> ParseBoolDictionary(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<int, bool>();
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, bool>>(json);
            if (parsed is not null)
                return parsed.Where(kv => int.TryParse(kv.Key, out _)).ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
        }
        catch (JsonException) { }
        return new Dictionary<int, bool>();
    }
}
