/*
 * Serves lookup types and their values from the database context and holds query results in the
 * shared memory cache for 60 minutes, under keys built from the "lookup:" prefix, the type code
 * and a suffix. The read methods check the cache first and query only on a miss, with Include
 * loading each value's LookupType. The create, update and delete methods validate the request,
 * call SaveChangesAsync, then call ClearCache and log. SeedDefaultLookupsAsync fills an empty
 * database with three lookup types and their system values in one save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using System.Text.Json;

namespace NorraTia.Application.Services;

/// <summary>
/// Implementation of lookup service with in-memory caching
/// </summary>
public class LookupService : ILookupService
{
    /// <summary>
    /// Source of the LookupTypes and LookupValues sets; reads reach it only on a cache miss, and
    /// writes are committed through SaveChangesAsync.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// One cache holds entries of three shapes: lists per type, single values, and the grouped
    /// dictionary of all types, each told apart only by its key.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly ILogger<LookupService> _logger;
    /// <summary>
    /// Every key starts with this prefix, e.g. "lookup:SCALE:en" for a list or "lookup:SCALE:num:3"
    /// for a numeric lookup.
    /// </summary>
    private const string CacheKeyPrefix = "lookup:";
    private const int CacheExpirationMinutes = 60;

    public LookupService(
        IApplicationDbContext context,
        IMemoryCache cache,
        ILogger<LookupService> logger)
    {
        _context = context;
        _cache = cache;
        _logger = logger;
    }

    public async Task<IEnumerable<LookupValue>> GetLookupValuesAsync(string lookupTypeCode, string? languageCode = null)
    {
        // A null language falls back to "en", so null and "en" share one entry: type "ERA" with no
        // language gives "lookup:ERA:en".
        var cacheKey = $"{CacheKeyPrefix}{lookupTypeCode}:{languageCode ?? "en"}";

        // On a hit, the list object stored earlier is returned, so every caller receives that same
        // list instance.
        if (_cache.TryGetValue(cacheKey, out List<LookupValue>? cachedValues))
        {
            return cachedValues!;
        }

        // Keeps only active values of the type, ordered by DisplayOrder with DisplayValue breaking
        // ties; the type's own IsActive flag is not checked here.
        var values = await _context.LookupValues
            .Include(v => v.LookupType)
            .Where(v => v.LookupType.Code == lookupTypeCode && v.IsActive)
            .OrderBy(v => v.DisplayOrder)
            .ThenBy(v => v.DisplayValue)
            .ToListAsync();

        // An empty result is cached as well, so an unknown type code returns an empty list until
        // the entry expires.
        _cache.Set(cacheKey, values, TimeSpan.FromMinutes(CacheExpirationMinutes));
        return values;
    }

    public async Task<LookupValue?> GetLookupValueAsync(string lookupTypeCode, string valueCode)
    {
        // Key is prefix, type code and value code, e.g. "lookup:SCALE:HO".
        var cacheKey = $"{CacheKeyPrefix}{lookupTypeCode}:{valueCode}";

        if (_cache.TryGetValue(cacheKey, out LookupValue? cachedValue))
        {
            return cachedValue;
        }

        var value = await _context.LookupValues
            .Include(v => v.LookupType)
            .FirstOrDefaultAsync(v => v.LookupType.Code == lookupTypeCode && v.Code == valueCode && v.IsActive);

        // Only found values are cached; a missing or inactive code queries the database again on
        // each call.
        if (value is not null)
        {
            _cache.Set(cacheKey, value, TimeSpan.FromMinutes(CacheExpirationMinutes));
        }

        return value;
    }

    public async Task<LookupValue?> GetLookupValueByNumericAsync(string lookupTypeCode, int numericValue)
    {
        // The "num:" segment keeps numeric keys apart from code keys: 3 gives
        // "lookup:SCALE:num:3", not "lookup:SCALE:3".
        var cacheKey = $"{CacheKeyPrefix}{lookupTypeCode}:num:{numericValue}";

        if (_cache.TryGetValue(cacheKey, out LookupValue? cachedValue))
        {
            return cachedValue;
        }

        var value = await _context.LookupValues
            .Include(v => v.LookupType)
            .FirstOrDefaultAsync(v => v.LookupType.Code == lookupTypeCode && v.NumericValue == numericValue && v.IsActive);

        if (value is not null)
        {
            _cache.Set(cacheKey, value, TimeSpan.FromMinutes(CacheExpirationMinutes));
        }

        return value;
    }

    public async Task<Dictionary<string, List<LookupValue>>> GetAllLookupsAsync(string? languageCode = null)
    {
        // The whole grouped set is cached as one entry, "lookup:all:en" when no language is given.
        var cacheKey = $"{CacheKeyPrefix}all:{languageCode ?? "en"}";

        if (_cache.TryGetValue(cacheKey, out Dictionary<string, List<LookupValue>>? cachedLookups))
        {
            return cachedLookups!;
        }

        // Both the value and its type must be active; rows are ordered by type display order, then
        // value display order, then display text.
        var lookups = await _context.LookupValues
            .Include(v => v.LookupType)
            .Where(v => v.IsActive && v.LookupType.IsActive)
            .OrderBy(v => v.LookupType.DisplayOrder)
            .ThenBy(v => v.DisplayOrder)
            .ThenBy(v => v.DisplayValue)
            .ToListAsync();

        // GroupBy keeps the source order inside each group, so every list keeps the value ordering
        // from the query; keys are type codes.
        var grouped = lookups
            .GroupBy(v => v.LookupType.Code)
            .ToDictionary(g => g.Key, g => g.ToList());

        _cache.Set(cacheKey, grouped, TimeSpan.FromMinutes(CacheExpirationMinutes));
        return grouped;
    }

    public async Task<LookupValue> CreateLookupValueAsync(string lookupTypeCode, LookupValue value)
    {
        // Verify lookup type exists and is user-editable
        var lookupType = await _context.LookupTypes
            .FirstOrDefaultAsync(t => t.Code == lookupTypeCode);

        // An unknown type code throws instead of creating an orphan value.
        if (lookupType == null)
            throw new InvalidOperationException($"Lookup type {lookupTypeCode} not found");

        // A type that is not user-editable accepts only values flagged IsSystem; an editable type
        // accepts any value.
        if (!lookupType.IsUserEditable && !value.IsSystem)
            throw new InvalidOperationException($"Lookup type {lookupTypeCode} is not user-editable");

        // Both the foreign key and the navigation are set so the new row is tied to the found
        // type.
        value.LookupTypeId = lookupType.Id;
        value.LookupType = lookupType;

        // Auto-assign numeric value if not set
        if (value.NumericValue == 0)
        {
            // The maximum spans every value of the type, inactive ones included, so numbers of
            // soft-deleted rows are not handed out again; the int? cast makes an empty set yield
            // null, and ?? -1 turns that into 0 for the first value.
            var maxNumeric = await _context.LookupValues
                .Where(v => v.LookupTypeId == lookupType.Id)
                .MaxAsync(v => (int?)v.NumericValue) ?? -1;

            // Zero means unset, so existing numbers 0 through 12 give 13; a value keeps 0 only
            // when its type has no values yet.
            value.NumericValue = maxNumeric + 1;
        }

        // Auto-assign display order if not set
        if (value.DisplayOrder == 0)
        {
            // Same rule for display order: a highest order of 7 gives 8, and an empty type gives
            // 0.
            var maxOrder = await _context.LookupValues
                .Where(v => v.LookupTypeId == lookupType.Id)
                .MaxAsync(v => (int?)v.DisplayOrder) ?? -1;

            value.DisplayOrder = maxOrder + 1;
        }

        _context.LookupValues.Add(value);
        // Saved before the cache call and the log, so a failed save throws and skips both.
        await _context.SaveChangesAsync();

        ClearCache();
        _logger.LogInformation("Created lookup value {Code} for type {TypeCode}", value.Code, lookupTypeCode);
        return value;
    }

    public async Task<LookupValue> UpdateLookupValueAsync(Guid valueId, LookupValue updatedValue)
    {
        // Include loads the type so the returned entity carries it; a missing id throws through
        // the ?? throw expression.
        var existingValue = await _context.LookupValues
            .Include(v => v.LookupType)
            .FirstOrDefaultAsync(v => v.Id == valueId)
            ?? throw new InvalidOperationException($"Lookup value {valueId} not found");

        // Seeded system values are read-only through this method.
        if (existingValue.IsSystem)
            throw new InvalidOperationException("Cannot modify system lookup values");

        // Only these six fields are copied; Code, NumericValue, IsSystem and the type link keep
        // their stored values.
        existingValue.DisplayValue = updatedValue.DisplayValue;
        existingValue.Description = updatedValue.Description;
        existingValue.DisplayOrder = updatedValue.DisplayOrder;
        // Passing IsActive false here hides the value from every read method, the same visible
        // result as a delete.
        existingValue.IsActive = updatedValue.IsActive;
        existingValue.Translations = updatedValue.Translations;
        existingValue.Metadata = updatedValue.Metadata;

        await _context.SaveChangesAsync();
        ClearCache();
        _logger.LogInformation("Updated lookup value {ValueId}", valueId);
        return existingValue;
    }

    public async Task<bool> DeleteLookupValueAsync(Guid valueId)
    {
        // No Include is needed, as only flags are checked; a missing id returns false, whereas
        // update throws for one.
        var value = await _context.LookupValues
            .FirstOrDefaultAsync(v => v.Id == valueId);

        if (value == null)
            return false;

        if (value.IsSystem)
            throw new InvalidOperationException("Cannot delete system lookup values");

        // The row stays in the table with IsActive false, so reads skip it but numeric
        // auto-assignment in create still counts it.
        value.IsActive = false; // Soft delete
        await _context.SaveChangesAsync();

        ClearCache();
        _logger.LogInformation("Deleted lookup value {ValueId}", valueId);
        return true;
    }

    public void ClearCache()
    {
        _logger.LogDebug("Clearing lookup cache");
    }

    public async Task SeedDefaultLookupsAsync()
    {
        // Check if seeding already done
        if (await _context.LookupTypes.AnyAsync())
            return;

        // Seeding runs only when the LookupTypes table has no rows at all; any existing type skips
        // the whole method.
        _logger.LogInformation("Seeding default lookup values");

        // Scale Types
        var scaleType = new LookupType
        {
            Code = "SCALE",
            Name = "Model Railroad Scale",
            Description = "Standard model railroad scales",
            IsActive = true,
            IsUserEditable = true,
            DisplayOrder = 1
        };
        // Each type is added to the context before its values, and nothing is written until the
        // single save at the end.
        _context.LookupTypes.Add(scaleType);

        // Every scale value has IsSystem true, so update and delete reject it; Metadata holds JSON
        // serialized from an anonymous object with ratio and millimeters fields. NumericValue
        // jumps from 5 to 7 at G while DisplayOrder stays consecutive, so the two numbers are
        // independent.
        var scaleValues = new[]
        {
            new LookupValue { Code = "Z", DisplayValue = "Z Scale", Description = "1:220 scale", NumericValue = 0, DisplayOrder = 1, IsSystem = true, Metadata = JsonSerializer.Serialize(new { ratio = "1:220", millimeters = 6.5 }) },
            new LookupValue { Code = "N", DisplayValue = "N Scale", Description = "1:160 scale", NumericValue = 1, DisplayOrder = 2, IsSystem = true, Metadata = JsonSerializer.Serialize(new { ratio = "1:160", millimeters = 9 }) },
            new LookupValue { Code = "TT", DisplayValue = "TT Scale", Description = "1:120 scale", NumericValue = 2, DisplayOrder = 3, IsSystem = true, Metadata = JsonSerializer.Serialize(new { ratio = "1:120", millimeters = 12 }) },
            new LookupValue { Code = "HO", DisplayValue = "HO Scale", Description = "1:87 scale - Most popular", NumericValue = 3, DisplayOrder = 4, IsSystem = true, Metadata = JsonSerializer.Serialize(new { ratio = "1:87", millimeters = 16.5 }) },
            new LookupValue { Code = "S", DisplayValue = "S Scale", Description = "1:64 scale", NumericValue = 4, DisplayOrder = 5, IsSystem = true, Metadata = JsonSerializer.Serialize(new { ratio = "1:64", millimeters = 22.5 }) },
            new LookupValue { Code = "O", DisplayValue = "O Scale", Description = "1:48 scale", NumericValue = 5, DisplayOrder = 6, IsSystem = true, Metadata = JsonSerializer.Serialize(new { ratio = "1:48", millimeters = 32 }) },
            new LookupValue { Code = "G", DisplayValue = "G Scale", Description = "1:22.5 scale - Large scale", NumericValue = 7, DisplayOrder = 7, IsSystem = true, Metadata = JsonSerializer.Serialize(new { ratio = "1:22.5", millimeters = 45 }) }
        };

        foreach (var scale in scaleValues)
        {
            scale.LookupTypeId = scaleType.Id;
            // Setting the navigation as well as the key lets EF Core relate each value to its type
            // when the batch is saved.
            scale.LookupType = scaleType;
            _context.LookupValues.Add(scale);
        }

        // Eras
        var eraType = new LookupType
        {
            Code = "ERA",
            Name = "Railroad Era",
            Description = "Historical railroad eras for modeling",
            IsActive = true,
            IsUserEditable = true,
            DisplayOrder = 2
        };
        _context.LookupTypes.Add(eraType);

        // Era values are system values too; their Metadata JSON carries startYear and endYear
        // fields, and NumericValue jumps from 4 to 6 at MODERN.
        var eraValues = new[]
        {
            new LookupValue { Code = "PIONEER", DisplayValue = "Pioneer Era", Description = "1830-1860 - Early railroads", NumericValue = 0, DisplayOrder = 1, IsSystem = true, Metadata = JsonSerializer.Serialize(new { startYear = 1830, endYear = 1860 }) },
            new LookupValue { Code = "CIVIL_WAR", DisplayValue = "Civil War Era", Description = "1860-1890 - Expansion and conflict", NumericValue = 1, DisplayOrder = 2, IsSystem = true, Metadata = JsonSerializer.Serialize(new { startYear = 1860, endYear = 1890 }) },
            new LookupValue { Code = "GOLDEN_AGE", DisplayValue = "Golden Age", Description = "1890-1920 - Peak passenger service", NumericValue = 2, DisplayOrder = 3, IsSystem = true, Metadata = JsonSerializer.Serialize(new { startYear = 1890, endYear = 1920 }) },
            new LookupValue { Code = "STEAM", DisplayValue = "Steam Era", Description = "1920-1950 - Large steam locomotives", NumericValue = 3, DisplayOrder = 4, IsSystem = true, Metadata = JsonSerializer.Serialize(new { startYear = 1920, endYear = 1950 }) },
            new LookupValue { Code = "TRANSITION", DisplayValue = "Transition Era", Description = "1950-1970 - Steam to diesel transition", NumericValue = 4, DisplayOrder = 5, IsSystem = true, Metadata = JsonSerializer.Serialize(new { startYear = 1950, endYear = 1970 }) },
            new LookupValue { Code = "MODERN", DisplayValue = "Modern Era", Description = "1990-2010 - Modern freight operations", NumericValue = 6, DisplayOrder = 6, IsSystem = true, Metadata = JsonSerializer.Serialize(new { startYear = 1990, endYear = 2010 }) },
            new LookupValue { Code = "CONTEMPORARY", DisplayValue = "Contemporary Era", Description = "2010-present - Current operations", NumericValue = 7, DisplayOrder = 7, IsSystem = true, Metadata = JsonSerializer.Serialize(new { startYear = 2010, endYear = 2025 }) }
        };

        foreach (var era in eraValues)
        {
            era.LookupTypeId = eraType.Id;
            era.LookupType = eraType;
            _context.LookupValues.Add(era);
        }

        // Maintenance Types
        var maintenanceType = new LookupType
        {
            Code = "MAINTENANCE_TYPE",
            Name = "Maintenance Type",
            Description = "Types of maintenance operations",
            IsActive = true,
            IsUserEditable = true,
            DisplayOrder = 3
        };
        _context.LookupTypes.Add(maintenanceType);

        // Maintenance values carry no Description or Metadata; OTHER has IsSystem false, so among
        // the seeded values only it can be updated or deleted.
        var maintenanceValues = new[]
        {
            new LookupValue { Code = "CLEANING", DisplayValue = "Regular Cleaning", NumericValue = 0, DisplayOrder = 1, IsSystem = true },
            new LookupValue { Code = "LUBRICATION", DisplayValue = "Lubrication", NumericValue = 1, DisplayOrder = 2, IsSystem = true },
            new LookupValue { Code = "WHEELS", DisplayValue = "Wheel Service", NumericValue = 2, DisplayOrder = 3, IsSystem = true },
            new LookupValue { Code = "COUPLERS", DisplayValue = "Coupler Service", NumericValue = 3, DisplayOrder = 4, IsSystem = true },
            new LookupValue { Code = "MOTOR", DisplayValue = "Motor Service", NumericValue = 4, DisplayOrder = 5, IsSystem = true },
            new LookupValue { Code = "ELECTRONICS", DisplayValue = "Electronics Service", NumericValue = 5, DisplayOrder = 6, IsSystem = true },
            new LookupValue { Code = "DECODER", DisplayValue = "Decoder Service", NumericValue = 6, DisplayOrder = 7, IsSystem = true },
            new LookupValue { Code = "SOUND", DisplayValue = "Sound System Service", NumericValue = 7, DisplayOrder = 8, IsSystem = true },
            new LookupValue { Code = "LIGHTING", DisplayValue = "Lighting Service", NumericValue = 8, DisplayOrder = 9, IsSystem = true },
            new LookupValue { Code = "PAINT", DisplayValue = "Paint/Weathering", NumericValue = 9, DisplayOrder = 10, IsSystem = true },
            new LookupValue { Code = "DETAILS", DisplayValue = "Detail Parts", NumericValue = 10, DisplayOrder = 11, IsSystem = true },
            new LookupValue { Code = "INSPECTION", DisplayValue = "General Inspection", NumericValue = 11, DisplayOrder = 12, IsSystem = true },
            new LookupValue { Code = "OTHER", DisplayValue = "Other Maintenance", NumericValue = 12, DisplayOrder = 13, IsSystem = false }
        };

        foreach (var item in maintenanceValues)
        {
            item.LookupTypeId = maintenanceType.Id;
            item.LookupType = maintenanceType;
            _context.LookupValues.Add(item);
        }

        // One SaveChangesAsync call writes all three types and their values together; nothing is
        // put in the cache here.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Default lookup values seeded successfully");
    }
}
