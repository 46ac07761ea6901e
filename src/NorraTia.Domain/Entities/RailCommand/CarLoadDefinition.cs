/*
 * Holds one layout's definition of a car load type, tied to an organization and a layout. Create
 * checks the required ids and name and then builds the row with a creation time. Each setter
 * stamps UpdatedAt whenever it changes a value.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Per-layout definition of a car load type.
/// </summary>
public class CarLoadDefinition : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? CarTypeCode { get; private set; }
    public CarLoadKind LoadKind { get; private set; }
    public bool IsDefault { get; private set; }

    private CarLoadDefinition() { }

    public static CarLoadDefinition Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        CarLoadKind loadKind,
        string? carTypeCode = null)
    {
        // The checks run in order: organization, layout, then name, so the first missing value is
        // the one reported.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (layoutId == Guid.Empty)
            throw new ArgumentException("LayoutId is required.", nameof(layoutId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));

        // Only Name is trimmed. CarTypeCode is stored exactly as passed, and IsDefault starts
        // false until SetDefault is called.
        return new CarLoadDefinition
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name.Trim(),
            LoadKind = loadKind,
            CarTypeCode = carTypeCode,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// This changes only this row. It does not clear the default flag on other definitions in the
    /// same layout.
    /// </summary>
    public void SetDefault(bool isDefault)
    {
        IsDefault = isDefault;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Freight type assigned to this car load. Null means none is assigned yet.
    /// </summary>
    public Guid? FreightTypeId { get; private set; }

    /// <summary>
    /// Passing null clears the freight type, which returns the row to "none assigned yet".
    /// </summary>
    public void SetFreightType(Guid? freightTypeId)
    {
        FreightTypeId = freightTypeId;
        UpdatedAt = DateTime.UtcNow;
    }
}
