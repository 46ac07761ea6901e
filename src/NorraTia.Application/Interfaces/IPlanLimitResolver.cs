namespace NorraTia.Application.Interfaces;

/// <summary>
/// Resolves derived resource limits from the primary plan dimensions.
/// </summary>
public interface IPlanLimitResolver
{
    /// <summary>
    /// A storage limit derived from item and photo caps, unless explicitStorageGb is given.
    /// </summary>
    decimal GetStorageLimitGb(
        int maxInventoryItems,
        int maxPhotosPerItem,
        int? explicitStorageGb = null);
}
