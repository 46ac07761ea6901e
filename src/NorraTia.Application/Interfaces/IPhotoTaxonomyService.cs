/*
 * Declares read and write access to the photo taxonomy. Reads return value lists for each kind,
 * and subtypes are scoped by a category code. Writes add categories, or add subtypes under a
 * category. Removal is a deactivation by value id, not a delete.
 */
using NorraTia.Application.Taxonomy;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Lookup and maintenance of the photo taxonomy: categories, subtypes,
/// purposes and condition grades.
/// </summary>
public interface IPhotoTaxonomyService
{
    /// <summary>
    /// Returns every static value in one DTO, instead of the separate per-kind lists below.
    /// </summary>
    Task<StaticTaxonomyDto> GetAllStaticValuesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<TaxonomyValueDto>> GetCategoriesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<TaxonomyValueDto>> GetPurposesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<TaxonomyValueDto>> GetConditionGradesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<TaxonomyValueDto>> GetSubtypesAsync(string categoryCode, CancellationToken ct = default);

    Task<bool> EnsureSeedAsync(CancellationToken ct = default);

    Task<TaxonomyValueDto> AddCategoryAsync(string code, string display, string description, CancellationToken ct = default);

    Task<TaxonomyValueDto> AddSubtypeAsync(string categoryCode, string code, string display, string description, CancellationToken ct = default);

    Task<bool> DeactivateValueAsync(Guid valueId, CancellationToken ct = default);
}
