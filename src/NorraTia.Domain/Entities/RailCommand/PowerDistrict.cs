/*
 * Describes a named power district on a layout, with the device type that drives it, an optional
 * hardware address and optional configuration JSON. Create checks only the name. Each setter
 * replaces its value outright, including with null, and stamps UpdatedAt.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class PowerDistrict : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public PowerDistrictDeviceType DeviceType { get; private set; }
    public int? HardwareAddress { get; private set; }
    public string? ConfigJson { get; private set; }
    public BlockPowerState PowerState { get; private set; }

    private PowerDistrict() { }

    public static PowerDistrict Create(
        Guid layoutId,
        Guid organizationId,
        string name,
        PowerDistrictDeviceType deviceType)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        return new PowerDistrict
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            DeviceType = deviceType,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Null clears the address; there is no range check, so any int is stored as given.
    /// </summary>
    public void SetHardwareAddress(int? hardwareAddress)
    {
        HardwareAddress = hardwareAddress;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetConfig(string? configJson)
    {
        ConfigJson = configJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
