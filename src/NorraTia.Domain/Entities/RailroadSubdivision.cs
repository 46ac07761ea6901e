/*
 * Holds one subdivision under a division of an organization. It carries a milepost range,
 * timetable direction, signal system, speed limits, dispatch call sign and radio channel, track
 * descriptors, sort order and notes. It also owns collections of districts and locations. Create
 * checks the ids and name, trims the name and abbreviation, and defaults the signal system to
 * DarkTerritory and the direction to EastWest. Other fields keep their type defaults, except the
 * yard speed, which starts at 10. UpdateDetails overwrites every editable field in one call, so
 * callers must pass the current values of anything they mean to keep.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Essential entity representing a subdivision within a division of the railroad.
/// Example: Broken Bow Subdivision, Milwaukee Line
/// </summary>
public class RailroadSubdivision : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Public setter, unlike the rest of the class, so the organization can be assigned outside
    /// Create.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Set only in Create; no member reassigns it, so this class offers no way to move a
    /// subdivision to another division.
    /// </summary>
    public Guid DivisionId { get; private set; }
    public virtual RailroadDivision Division { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public string? Abbreviation { get; private set; }

    // Operational characteristics
    public decimal? StartMilepost { get; private set; }
    /// <summary>
    /// Nothing relates the start and end mileposts: either may be null, and the end may be lower
    /// than the start.
    /// </summary>
    public decimal? EndMilepost { get; private set; }
    public TimetableDirection TimetableDirection { get; private set; }
    public SignalSystemType SignalSystem { get; private set; }

    // Speed limits
    public int? MaxSpeedFreight { get; private set; }
    /// <summary>
    /// A null freight or passenger speed means no limit was given; neither speed is range-checked.
    /// </summary>
    public int? MaxSpeedPassenger { get; private set; }
    /// <summary>
    /// The initializer gives new subdivisions 10, and UpdateDetails replaces it with whatever is
    /// passed, including zero or a negative value.
    /// </summary>
    public int MaxSpeedYard { get; private set; } = 10;

    // Central dispatch / Communications
    public string? DispatcherCallSign { get; private set; }
    public string? RadioChannel { get; private set; }

    // Track info
    public string? TrackType { get; private set; }
    public string? TrackClass { get; private set; }

    public int SortOrder { get; private set; }
    public string? Notes { get; private set; }

    // Navigation properties
    public virtual ICollection<OperationsDistrict> Districts { get; private set; } = new List<OperationsDistrict>();
    /// <summary>
    /// Both collections start empty; neither Create nor UpdateDetails adds to them.
    /// </summary>
    public virtual ICollection<OperationsLocation> Locations { get; private set; } = new List<OperationsLocation>();

    /// <summary>
    /// Leaves the enums at their default members, not at the defaults that Create applies.
    /// </summary>
    private RailroadSubdivision() { } // For EF Core

    /// <summary>
    /// Factory method to create a new RailroadSubdivision.
    /// </summary>
    public static RailroadSubdivision Create(
        Guid organizationId, 
        Guid divisionId, 
        string name, 
        SignalSystemType signalSystem = SignalSystemType.DarkTerritory,
        TimetableDirection timetableDirection = TimetableDirection.EastWest,
        string? abbreviation = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        if (divisionId == Guid.Empty)
            throw new ArgumentException("Division ID is required", nameof(divisionId));

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Subdivision name is required", nameof(name));

        // SortOrder starts at 0, the optional speeds and mileposts are null, and UpdatedAt is left
        // unset.
        return new RailroadSubdivision
        {
            OrganizationId = organizationId,
            DivisionId = divisionId,
            Name = name.Trim(),
            Abbreviation = abbreviation?.Trim(),
            SignalSystem = signalSystem,
            TimetableDirection = timetableDirection,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates subdivision details.
    /// </summary>
    public void UpdateDetails(
        string name, 
        string? abbreviation, 
        decimal? startMilepost,
        decimal? endMilepost,
        TimetableDirection timetableDirection, 
        SignalSystemType signalSystem, 
        int? maxSpeedFreight,
        int? maxSpeedPassenger,
        int maxSpeedYard,
        string? dispatcherCallSign,
        string? radioChannel,
        string? trackType,
        string? trackClass,
        int sortOrder, 
        string? notes)
    {
        // The name is the only argument validated; every other value is stored as given.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Subdivision name is required", nameof(name));

        Name = name.Trim();
        Abbreviation = abbreviation?.Trim();
        StartMilepost = startMilepost;
        EndMilepost = endMilepost;
        TimetableDirection = timetableDirection;
        SignalSystem = signalSystem;
        MaxSpeedFreight = maxSpeedFreight;
        MaxSpeedPassenger = maxSpeedPassenger;
        // The parameter is non-nullable, so every update replaces the initial 10.
        MaxSpeedYard = maxSpeedYard;
        // Trimming keeps null as null and turns blank text into an empty string rather than null.
        DispatcherCallSign = dispatcherCallSign?.Trim();
        RadioChannel = radioChannel?.Trim();
        TrackType = trackType?.Trim();
        TrackClass = trackClass?.Trim();
        SortOrder = sortOrder;
        // Notes are stored untrimmed, unlike the other text fields.
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }
}
