/*
 * A self-referencing category tree. Each node points to an optional parent, which is null for a
 * root, and holds its children, a sort order, an active flag and an icon.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class Category : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public Guid? ParentCategoryId { get; set; }
    public virtual Category? ParentCategory { get; set; }
    public virtual ICollection<Category> SubCategories { get; set; } = new List<Category>();
    
    public int SortOrder { get; set; } = 0;
    public bool IsActive { get; set; } = true;
    public string? Icon { get; set; }
}
