using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A centralized master list (e.g. photo subject categories), identified by <see cref="Code"/>.
/// </summary>
public class LookupType : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public int DisplayOrder { get; set; }
    public bool IsUserEditable { get; set; } = true;

    public virtual ICollection<LookupValue> Values { get; set; } = new List<LookupValue>();
}
