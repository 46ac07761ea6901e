namespace NorraTia.Application.Taxonomy;

/// <summary>
/// One value of a photo taxonomy list (category, purpose, condition grade or subtype).
/// </summary>
public class TaxonomyValueDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Display { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>
    /// Set on subtypes only: the code of the category they belong to.
    /// </summary>
    public string? ParentCategoryCode { get; set; }
}

/// <summary>
/// The fixed taxonomy lists, read in one go.
/// </summary>
public class StaticTaxonomyDto
{
    public List<TaxonomyValueDto> Categories { get; set; } = new();
    public List<TaxonomyValueDto> Purposes { get; set; } = new();
    public List<TaxonomyValueDto> ConditionGrades { get; set; } = new();
}
