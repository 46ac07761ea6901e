using NorraTia.SharedKernel;
using NorraTia.Domain.Enums.Operations;
using NorraTia.Domain.Entities;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an operating/administrative district within a railroad subdivision
/// </summary>
public class OperationsDistrict : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Organization ID for multi-tenant isolation
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Operations subdivision this district belongs to
    /// </summary>
    public Guid SubdivisionId { get; private set; }

    /// <summary>
    /// Railroad subdivision this district belongs to
    /// </summary>
    public virtual RailroadSubdivision Subdivision { get; private set; } = null!;

    /// <summary>
    /// District name/description
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// District type/class
    /// </summary>
    public DistrictType DistrictType { get; private set; }

    /// <summary>
    /// Starting milepost for this district
    /// </summary>
    public decimal? StartMilepost { get; private set; }

    /// <summary>
    /// Ending milepost for this district
    /// </summary>
    public decimal? EndMilepost { get; private set; }

    /// <summary>
    /// Operations supervisor responsible for this district
    /// </summary>
    public string? Supervisor { get; private set; }

    /// <summary>
    /// Operational notes and special considerations
    /// </summary>
    public string? Notes { get; private set; }

    private OperationsDistrict() { }

    public static OperationsDistrict Create(
        Guid organizationId,
        Guid subdivisionId,
        string name,
        DistrictType districtType = DistrictType.General)
    {
        // The tenant is required up front because the setter is the only other way to set it.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        if (subdivisionId == Guid.Empty)
            throw new ArgumentException("Subdivision ID is required", nameof(subdivisionId));

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("District name is required", nameof(name));

        return new OperationsDistrict
        {
            OrganizationId = organizationId,
            SubdivisionId = subdivisionId,
            Name = name.Trim(),
            DistrictType = districtType,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateDetails(
        string name,
        DistrictType districtType,
        decimal? startMilepost,
        decimal? endMilepost,
        string? supervisor,
        string? notes)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("District name is required", nameof(name));

        // Mileposts are taken as given; no order between start and end is enforced, and either may
        // be null.
        Name = name.Trim();
        DistrictType = districtType;
        StartMilepost = startMilepost;
        EndMilepost = endMilepost;
        Supervisor = supervisor?.Trim();
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }
}
