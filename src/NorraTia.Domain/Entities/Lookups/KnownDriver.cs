/*
 * An unchangeable lookup record for a driver: Create requires a non-blank id, display name and
 * vendor, and the private constructor and setters mean the values cannot change after creation.
 */
namespace NorraTia.Domain.Entities.Lookups;

/// <summary>
/// A known driver with its display name, vendor and whether it is virtual.
/// </summary>
public sealed class KnownDriver
{
    public string DriverId { get; private set; } = null!;
    public string DisplayName { get; private set; } = null!;
    public string Vendor { get; private set; } = null!;
    /// <summary>
    /// The one field Create accepts without any check.
    /// </summary>
    public bool IsVirtual { get; private set; }

    private KnownDriver() { }

    public static KnownDriver Create(string driverId, string displayName, string vendor, bool isVirtual)
    {
        if (string.IsNullOrWhiteSpace(driverId)) throw new ArgumentException("driverId required", nameof(driverId));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("displayName required", nameof(displayName));
        if (string.IsNullOrWhiteSpace(vendor)) throw new ArgumentException("vendor required", nameof(vendor));

        return new KnownDriver
        {
            DriverId = driverId,
            DisplayName = displayName,
            Vendor = vendor,
            IsVirtual = isVirtual
        };
    }
}
