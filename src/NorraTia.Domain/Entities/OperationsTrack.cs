/*
 * Describes one named track at an operations location, with its type, car capacity, optional
 * length, car-type lists, mainline and passing flags, sort position and a running car count.
 * Create runs Validate before building the instance, and later methods replace their fields
 * together and stamp UpdatedAt. The track's car counter is separate from the location's: none of
 * these methods touches OperationsLocation.CurrentCarCount.
 */
namespace NorraTia.Domain.Entities;

using NorraTia.SharedKernel;

/// <summary>
/// Operations track at a location for spotting cars
/// </summary>
public class OperationsTrack : BaseEntity
{
    // Foreign key
    public Guid LocationId { get; private set; }

    // Navigation properties
    public virtual OperationsLocation Location { get; private set; } = null!;

    // Track Details
    public string Name { get; private set; } = string.Empty;

    public string TrackType { get; private set; } = string.Empty; // Storage, Loading, Unloading, Lead, Interchange, etc.

    /// <summary>
    /// Kept at zero or more by both Create and UpdateDetails.
    /// </summary>
    public int CarCapacity { get; private set; }

    public decimal? LengthFeet { get; private set; }

    public int CurrentCarCount { get; private set; }

    // Car type restrictions
    public string? AcceptedCarTypes { get; private set; }

    /// <summary>
    /// Both the accepted and the restricted lists are free-form strings stored as given; nothing
    /// here checks cars against them.
    /// </summary>
    public string? RestrictedCarTypes { get; private set; }

    // Operations
    public bool IsMainline { get; private set; }

    public bool IsPassingTrack { get; private set; }

    public int SortOrder { get; private set; }

    private OperationsTrack() { }

    public static OperationsTrack Create(
        Guid locationId,
        string name,
        string trackType,
        int carCapacity,
        int sortOrder = 0)
    {
        // Throws before construction on an empty location ID, a blank name or type, or a negative
        // capacity.
        Validate(locationId, name, trackType, carCapacity);

        return new OperationsTrack
        {
            LocationId = locationId,
            Name = name,
            TrackType = trackType,
            CarCapacity = carCapacity,
            SortOrder = sortOrder,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Checks only the name and capacity, and stores trackType as passed. The location stays fixed
    /// after Create.
    /// </summary>
    public void UpdateDetails(
        string name,
        string trackType,
        int carCapacity,
        decimal? lengthFeet,
        int sortOrder)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Track name is required", nameof(name));
        if (carCapacity < 0)
            throw new ArgumentException("Car capacity cannot be negative", nameof(carCapacity));

        Name = name;
        TrackType = trackType;
        CarCapacity = carCapacity;
        LengthFeet = lengthFeet;
        SortOrder = sortOrder;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both lists are replaced, so passing null clears a list.
    /// </summary>
    public void UpdateCarTypeRestrictions(string? acceptedCarTypes, string? restrictedCarTypes)
    {
        AcceptedCarTypes = acceptedCarTypes;
        RestrictedCarTypes = restrictedCarTypes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTrackFlags(bool isMainline, bool isPassingTrack)
    {
        IsMainline = isMainline;
        IsPassingTrack = isPassingTrack;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementCarCount()
    {
        CurrentCarCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DecrementCarCount()
    {
        // Floors at zero: at 0 the count stays 0, though UpdatedAt is still stamped. No method
        // compares the count with CarCapacity.
        if (CurrentCarCount > 0)
            CurrentCarCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ResetCarCount()
    {
        CurrentCarCount = 0;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks run in order: location, name, type, then capacity. The first one that fails decides
    /// which exception is thrown.
    /// </summary>
    private static void Validate(Guid locationId, string name, string trackType, int carCapacity)
    {
        if (locationId == Guid.Empty)
            throw new ArgumentException("Location ID is required", nameof(locationId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Track name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(trackType))
            throw new ArgumentException("Track type is required", nameof(trackType));
        if (carCapacity < 0)
            throw new ArgumentException("Car capacity cannot be negative", nameof(carCapacity));
    }
}
