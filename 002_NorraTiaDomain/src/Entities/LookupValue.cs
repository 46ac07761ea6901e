using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// One entry of a <see cref="LookupType"/> list; <see cref="Code"/> is unique within its type.
/// </summary>
public class LookupValue : BaseEntity
{
    public Guid LookupTypeId { get; set; }
    public virtual LookupType LookupType { get; set; } = null!;

    public string Code { get; set; } = string.Empty;
    public string DisplayValue { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int NumericValue { get; set; }
    public int DisplayOrder { get; set; }

    /// <summary>Deactivated values stay stored but are hidden from reads.</summary>
    public bool IsActive { get; set; } = true;
    public bool IsSystem { get; set; }

    /// <summary>JSON, e.g. per-language display values.</summary>
    public string? Translations { get; set; }

    /// <summary>JSON, e.g. {"parentCategory":"RollingStock"} for a subtype.</summary>
    public string? Metadata { get; set; }
}
