/*
 * Models a tenant-scoped museum department whose state changes only through its own methods.
 * Create checks and normalizes a new department; Update edits several fields at once, and the
 * remaining methods each change one aspect and stamp UpdatedAt. Names are trimmed, and codes are
 * trimmed and upper-cased, both on creation and on update. Departments form a tree through
 * ParentDepartmentId, with ParentDepartment and SubDepartments as the two ends of that link. The
 * department head is referenced by a membership id.
 */
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a department within a railway museum. Departments organize museum staff by functional area,
/// such as Conservation, Rolling Stock Operations, Education, or Administration.
/// </summary>
public class MuseumDepartment : BaseEntity, ITenantEntity
{
    /// <summary>Gets or sets the organization this department belongs to.</summary>
    public Guid OrganizationId { get; set; }
    public string Name { get; private set; } = string.Empty; // e.g., "Conservation", "Rolling Stock Operations"
    public string Code { get; private set; } = string.Empty; // Short code like "CONS", "OPS"
    public string? Description { get; private set; }
    public Guid? HeadId { get; private set; } // Organization membership ID of department head
    public Guid? ParentDepartmentId { get; private set; } // For hierarchical departments
    public string? Location { get; private set; } // Office or shop location
    public string? Phone { get; private set; }
    public string? Email { get; private set; }
    public decimal? Budget { get; private set; }
    public bool IsActive { get; private set; } = true;
    public int SortOrder { get; private set; }

    public virtual Organization Organization { get; private set; } = null!;
    public virtual OrganizationMembership? Head { get; private set; }
    public virtual MuseumDepartment? ParentDepartment { get; private set; }
    public virtual ICollection<MuseumDepartment> SubDepartments { get; private set; } = new List<MuseumDepartment>();

    /// <summary>
    /// The attribute lets System.Text.Json build instances through this private parameterless
    /// constructor, so deserialized objects do not pass through the checks in Create.
    /// </summary>
    [JsonConstructor]
    private MuseumDepartment() { } // For EF Core

    public static MuseumDepartment Create(
        Guid organizationId,
        string name,
        string code,
        string? description = null,
        Guid? parentDepartmentId = null,
        string? location = null)
    {
        // Blank and whitespace-only values are rejected before trimming, so the stored Name and
        // Code are never empty.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Department name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Department code is required", nameof(code));

        return new MuseumDepartment
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Code = code.Trim().ToUpperInvariant(),
            Description = description,
            ParentDepartmentId = parentDepartmentId,
            Location = location,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// A null argument means "leave unchanged", so Description, Location, Phone, Email and Budget
    /// cannot be cleared through this method. For those fields an empty string is stored as given,
    /// while a non-null name or code must still be non-blank.
    /// </summary>
    public void Update(
        string? name = null,
        string? code = null,
        string? description = null,
        string? location = null,
        string? phone = null,
        string? email = null,
        decimal? budget = null)
    {
        if (name != null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Department name cannot be empty", nameof(name));
            Name = name.Trim();
        }

        if (code != null)
        {
            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("Department code cannot be empty", nameof(code));
            Code = code.Trim().ToUpperInvariant();
        }

        if (description != null)
            Description = description;

        if (location != null)
            Location = location;

        if (phone != null)
            Phone = phone;

        if (email != null)
            Email = email;

        if (budget.HasValue)
            Budget = budget.Value;

        UpdatedAt = DateTime.UtcNow;
    }

    public void AssignHead(Guid membershipId)
    {
        HeadId = membershipId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RemoveHead()
    {
        HeadId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The guard compares against this entity's own Id, so setting a department as its own parent
    /// throws. Passing null makes the department top-level.
    /// </summary>
    public void SetParentDepartment(Guid? parentId)
    {
        if (parentId == Id)
            throw new InvalidOperationException("A department cannot be its own parent");

        ParentDepartmentId = parentId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only the flag changes here; HeadId, ParentDepartmentId and any SubDepartments are left as
    /// they are.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Reactivate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSortOrder(int order)
    {
        SortOrder = order;
        UpdatedAt = DateTime.UtcNow;
    }
}
