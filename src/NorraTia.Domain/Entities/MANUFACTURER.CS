using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Manufacturer/builder of rail equipment - reference data
/// </summary>
public class Manufacturer : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public bool IsActive { get; set; } = true;
    public string? LogoUrl { get; set; }
    public string? Country { get; set; }
    public string? Website { get; set; }
    public int SortOrder { get; set; } = 0;
}
