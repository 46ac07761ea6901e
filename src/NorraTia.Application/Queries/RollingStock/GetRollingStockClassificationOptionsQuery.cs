using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Query to get all rolling stock classification options (categories with their subtypes).
/// </summary>
public record GetRollingStockClassificationOptionsQuery : IQuery<RollingStockClassificationOptionsDto>;

/// <summary>
/// DTO for classification options grouped by category.
/// </summary>
public class RollingStockClassificationOptionsDto
{
    /// <summary>
    /// Starts empty rather than null, so callers can iterate without a null check.
    /// </summary>
    public List<CategoryOptionDto> Categories { get; set; } = new();
}

public class CategoryOptionDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Ordering key for display; nothing in these types sorts by it.
    /// </summary>
    public int DisplayOrder { get; set; }
    /// <summary>
    /// Starts empty, so a category with no subtypes serialises as an empty list, not null.
    /// </summary>
    public List<SubTypeOptionDto> SubTypes { get; set; } = new();
}

public class SubTypeOptionDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// AarCode, UicCode and Region are optional, so a subtype may carry any, all or none of them.
    /// </summary>
    public string? AarCode { get; set; }
    public string? UicCode { get; set; }
    public string? Region { get; set; }
    public int DisplayOrder { get; set; }
}
