/*
 * Serves a photo taxonomy of categories, subtypes, purposes and condition grades out of generic
 * lookup tables, where each lookup value belongs to a lookup type found by its code. The readers
 * join values to types, keep only active values of the wanted type code, order them by
 * DisplayOrder and project them to DTOs without tracking. A subtype is tied to its category only
 * through a JSON text in Metadata, which seeding and adding write and the subtype reader matches
 * with a LIKE pattern, so both formats must stay identical. The add methods return null until
 * EnsureSeedAsync has created the types, and deactivation hides values from reads without deleting
 * them.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Taxonomy;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using System.Text.Json;
namespace NorraTia.Infrastructure.Services;
/// <summary>LookupType-backed taxonomy service.</summary>
public class PhotoTaxonomyService : IPhotoTaxonomyService
{
    /// <summary>
    /// Every method shares this context, so each SaveChangesAsync call also saves whatever else is
    /// pending on it.
    /// </summary>
    private readonly TenantDbContext _db;
    /// <summary>
    /// These codes are both what seeding writes into the lookup types and what every query filters
    /// on, so changing one affects existing data.
    /// </summary>
    private const string CATEGORY = "SUBJECT_CATEGORY";
    private const string SUBTYPE  = "SUBJECT_SUBTYPE";
    private const string PURPOSE  = "PHOTO_PURPOSE";
    private const string CONDITION = "CONDITION_GRADE";
    public PhotoTaxonomyService(TenantDbContext db)
    {
        _db = db;
    }
    /// <summary>
    /// Fetches categories, purposes and condition grades in a single round trip. Subtypes are left
    /// out because they depend on a chosen category.
    /// </summary>
    public async Task<StaticTaxonomyDto> GetAllStaticValuesAsync(CancellationToken ct = default)
    {
        // One query, join lookup_values to lookup_types, return all at once.
        var all = await _db.LookupValues
            .AsNoTracking()
            .Join(_db.LookupTypes.AsNoTracking(),
                  lv => lv.LookupTypeId, lt => lt.Id,
                  (lv, lt) => new { lv, lt })
            .Where(x => x.lv.IsActive &&
                        (x.lt.Code == CATEGORY || x.lt.Code == PURPOSE || x.lt.Code == CONDITION))
            .OrderBy(x => x.lt.Code).ThenBy(x => x.lv.DisplayOrder)
            .Select(x => new
            {
                TypeCode = x.lt.Code,
                Value = new TaxonomyValueDto
                {
                    Id = x.lv.Id, Code = x.lv.Code,
                    Display = x.lv.DisplayValue, Description = x.lv.Description,
                    IsActive = x.lv.IsActive, DisplayOrder = x.lv.DisplayOrder
                }
            })
            .ToListAsync(ct);
        // The split happens in memory, and Where keeps sequence order, so each list stays in
        // DisplayOrder. A type with no active values gives an empty list.
        return new StaticTaxonomyDto
        {
            Categories      = all.Where(x => x.TypeCode == CATEGORY).Select(x => x.Value).ToList(),
            Purposes        = all.Where(x => x.TypeCode == PURPOSE).Select(x => x.Value).ToList(),
            ConditionGrades = all.Where(x => x.TypeCode == CONDITION).Select(x => x.Value).ToList()
        };
    }
    public async Task<IReadOnlyList<TaxonomyValueDto>> GetCategoriesAsync(CancellationToken ct = default)
        => await MapValuesAsync(CATEGORY, ct);
    public async Task<IReadOnlyList<TaxonomyValueDto>> GetPurposesAsync(CancellationToken ct = default)
        => await MapValuesAsync(PURPOSE, ct);
    public async Task<IReadOnlyList<TaxonomyValueDto>> GetConditionGradesAsync(CancellationToken ct = default)
        => await MapValuesAsync(CONDITION, ct);
    /// <summary>
    /// The match is plain text. For categoryCode "Locomotive" the pattern is
    /// %"parentCategory":"Locomotive"%, which hits the Metadata {"parentCategory":"Locomotive"}
    /// written by SeedSubtypeAsync. Null Metadata becomes "" and never matches. ParentCategoryCode
    /// is echoed from the argument, not read back from Metadata.
    /// </summary>
    public async Task<IReadOnlyList<TaxonomyValueDto>> GetSubtypesAsync(
        string categoryCode, CancellationToken ct = default)
    {
        return await _db.LookupValues.AsNoTracking()
            .Join(_db.LookupTypes.AsNoTracking(),
                  lv => lv.LookupTypeId, lt => lt.Id,
                  (lv, lt) => new { lv, lt })
            .Where(x => x.lt.Code == SUBTYPE && x.lv.IsActive &&
                        EF.Functions.Like(x.lv.Metadata ?? "", $"%\"parentCategory\":\"{categoryCode}\"%"))
            .OrderBy(x => x.lv.DisplayOrder)
            .Select(x => new TaxonomyValueDto
            {
                Id = x.lv.Id, Code = x.lv.Code,
                Display = x.lv.DisplayValue, Description = x.lv.Description,
                IsActive = x.lv.IsActive, ParentCategoryCode = categoryCode, DisplayOrder = x.lv.DisplayOrder
            })
            .ToListAsync(ct);
    }
    /// <summary>
    /// Returns false without changes when the category type already exists, and true after seeding.
    /// Only that one type is checked. Each seeding step below saves separately.
    /// </summary>
    public async Task<bool> EnsureSeedAsync(CancellationToken ct = default)
    {
        if (await _db.LookupTypes.AnyAsync(t => t.Code == CATEGORY, ct)) return false;
        var categoryType  = new LookupType { Code = CATEGORY,  Name = "Subject Category",  IsUserEditable = true };
        var subtypeType   = new LookupType { Code = SUBTYPE,   Name = "Subject Subtype",   IsUserEditable = true };
        var purposeType   = new LookupType { Code = PURPOSE,   Name = "Photo Purpose",      IsUserEditable = true };
        var conditionType = new LookupType { Code = CONDITION, Name = "Condition Grade",    IsUserEditable = true };
        _db.AddRange(categoryType, subtypeType, purposeType, conditionType);
        // The types are saved before any value is built from their Id.
        await _db.SaveChangesAsync(ct);
        // Categories
        await SeedValuesAsync(categoryType, new[] { "RollingStock", "Locomotive", "Structure", "Accessory", "Documentation", "MarketplaceListing", "Maintenance", "Other" }, ct);
        // Purposes
        await SeedValuesAsync(purposeType, new[] { "Inventory", "Inspection", "Marketplace", "Documentation", "Provenance", "Promotion", "Maintenance" }, ct);
        // Condition grades
        await SeedValuesAsync(conditionType, new[] { "Mint", "Excellent", "Good", "Fair", "Poor", "PartsOnly" }, ct);
        // Subtypes with parent metadata
        await SeedSubtypeAsync(subtypeType, "RollingStock", new[] { "Boxcar", "Flatcar", "Gondola", "TankCar" }, ct);
        // Only these two categories get seeded subtypes, so GetSubtypesAsync returns an empty list
        // for the rest.
        await SeedSubtypeAsync(subtypeType, "Locomotive", new[] { "Steam", "Diesel", "Electric" }, ct);
        return true;
    }
    /// <summary>
    /// Returns null when the category type has not been seeded yet, or when the code already exists
    /// for that type.
    /// </summary>
    public async Task<TaxonomyValueDto?> AddCategoryAsync(string code, string display, string? description, CancellationToken ct = default)
        => await AddLookupAsync(CATEGORY, code, display, description, null, ct);
    /// <summary>
    /// categoryCode is stored in Metadata as given, and GetSubtypesAsync later matches it by that
    /// text.
    /// </summary>
    public async Task<TaxonomyValueDto?> AddSubtypeAsync(string categoryCode, string code, string display, string? description, CancellationToken ct = default)
        => await AddLookupAsync(SUBTYPE, code, display, description, categoryCode, ct);
    public async Task<bool> DeactivateValueAsync(Guid valueId, CancellationToken ct = default)
    {
        // Loaded with tracking so the flag change is saved. Any type's value can be deactivated,
        // and a value that is already inactive still returns true.
        var value = await _db.LookupValues.SingleOrDefaultAsync(v => v.Id == valueId, ct);
        if (value is null) return false;
        value.IsActive = false;
        await _db.SaveChangesAsync(ct);
        return true;
    }
    /// <summary>
    /// Shared by the three plain getters. It leaves ParentCategoryCode unset.
    /// </summary>
    private async Task<IReadOnlyList<TaxonomyValueDto>> MapValuesAsync(string typeCode, CancellationToken ct)
    {
        return await _db.LookupValues.AsNoTracking()
            .Join(_db.LookupTypes.AsNoTracking(),
                  lv => lv.LookupTypeId, lt => lt.Id,
                  (lv, lt) => new { lv, lt })
            .Where(x => x.lt.Code == typeCode && x.lv.IsActive)
            .OrderBy(x => x.lv.DisplayOrder)
            .Select(x => new TaxonomyValueDto
            {
                Id = x.lv.Id, Code = x.lv.Code, Display = x.lv.DisplayValue,
                Description = x.lv.Description, IsActive = x.lv.IsActive, DisplayOrder = x.lv.DisplayOrder
            })
            .ToListAsync(ct);
    }
    private async Task SeedValuesAsync(LookupType type, IEnumerable<string> codes, CancellationToken ct)
    {
        // Object initializers run in order, so DisplayOrder takes order before the increment and
        // NumericValue takes it after. The first code gets 0 and 1, and the third gets 2 and 3.
        int order = 0;
        foreach (var code in codes)
            _db.LookupValues.Add(new LookupValue
            {
                LookupTypeId = type.Id, Code = code, DisplayValue = code,
                DisplayOrder = order++, NumericValue = order, IsActive = true
            });
        // Saves the whole batch for one type at once.
        await _db.SaveChangesAsync(ct);
    }
    private async Task SeedSubtypeAsync(LookupType subtypeType, string parentCategory, IEnumerable<string> codes, CancellationToken ct)
    {
        // Same numbering as SeedValuesAsync. Each subtype list starts again at 0 for its own
        // parent category.
        int order = 0;
        foreach (var code in codes)
            _db.LookupValues.Add(new LookupValue
            {
                LookupTypeId = subtypeType.Id, Code = code, DisplayValue = code,
                DisplayOrder = order++, NumericValue = order, IsActive = true,
                Metadata = $"{{\"parentCategory\":\"{parentCategory}\"}}"
            });
        await _db.SaveChangesAsync(ct);
    }
    private async Task<TaxonomyValueDto?> AddLookupAsync(string typeCode, string code, string display, string? description, string? parentCategory, CancellationToken ct)
    {
        // SingleOrDefaultAsync throws if more than one type shares the code.
        var type = await _db.LookupTypes.SingleOrDefaultAsync(t => t.Code == typeCode, ct);
        if (type is null) return null;
        // The check includes inactive values, so a deactivated code cannot be added again.
        if (await _db.LookupValues.AnyAsync(v => v.LookupTypeId == type.Id && v.Code == code, ct))
            return null;
        var value = new LookupValue
        {
            LookupTypeId = type.Id,
            Code = code,
            DisplayValue = display,
            Description = description,
            DisplayOrder = await _db.LookupValues.CountAsync(v => v.LookupTypeId == type.Id, ct),
            NumericValue = 0,
            IsActive = true,
            IsSystem = false,
            Metadata = parentCategory is null ? null : $"{{\"parentCategory\":\"{parentCategory}\"}}"
        };
        _db.LookupValues.Add(value);
        await _db.SaveChangesAsync(ct);
        // Built from the entity after saving, rather than by querying again.
        return new TaxonomyValueDto
        {
            Id = value.Id, Code = value.Code, Display = value.DisplayValue,
            Description = value.Description, IsActive = value.IsActive,
            ParentCategoryCode = parentCategory, DisplayOrder = value.DisplayOrder
        };
    }
}
