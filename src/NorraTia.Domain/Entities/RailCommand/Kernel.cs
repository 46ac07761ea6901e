using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Lean tenant container: a named, org-scoped unit that contains Layouts. 
/// </summary>
public class Kernel : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Optional reference to the Layout designated primary in this kernel.
    /// </summary>
    public Guid? LayoutId { get; private set; }

    private Kernel() { }

    public static Kernel Create(Guid organizationId, string name, Guid? layoutId = null)
    {
        // Unlike the other tenant entities in this folder, a Kernel requires a non-empty
        // OrganizationId.
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));

        // LayoutId is not validated here, so it can be null or any Guid.
        return new Kernel
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Rename(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));
        Name = name.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
