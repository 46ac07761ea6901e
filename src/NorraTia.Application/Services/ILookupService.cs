/*
 * Manages LookupValue entries grouped by lookup type code: reading by value code, numeric value or
 * language, creating, updating and deleting by id, seeding defaults, and clearing a cache.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

public interface ILookupService
{
    Task<IEnumerable<LookupValue>> GetLookupValuesAsync(string lookupTypeCode, string? languageCode = null);

    Task<LookupValue> GetLookupValueAsync(string lookupTypeCode, string valueCode);

    Task<LookupValue> GetLookupValueByNumericAsync(string lookupTypeCode, int numericValue);

    /// <summary>
    /// Returns every lookup as a dictionary of value lists, optionally for one language.
    /// </summary>
    Task<Dictionary<string, List<LookupValue>>> GetAllLookupsAsync(string? languageCode = null);

    Task<LookupValue> CreateLookupValueAsync(string lookupTypeCode, LookupValue value);

    Task<LookupValue> UpdateLookupValueAsync(Guid valueId, LookupValue value);

    Task<bool> DeleteLookupValueAsync(Guid valueId);

    Task SeedDefaultLookupsAsync();

    void ClearCache();
}
