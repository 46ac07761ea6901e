using System;

namespace NorraTia.App.Services;

/// <summary>Row model for the roster list and detail panel.</summary>
/// <param name="OdometerMiles">Distance this rolling stock has run, in miles.</param>
/// <param name="HasSpeedProfile">True when a speed profile is on file.</param>
/// <param name="RoadName">The railroad that runs this unit; empty when the entry has no road.</param>
/// <param name="RoadNumber">The road number painted on the unit, not the DCC address; may be empty.</param>
/// <param name="ActiveConsistId">The consist this item is currently a member of, if any.</param>
public sealed record RosterItem(
    Guid Id,
    string Name,
    string RoadName,
    string RoadNumber,
    int DccAddress,
    string RollingStockType,
    string Scale,
    string DecoderFamily,
    string DecoderModel,
    decimal OdometerMiles,
    bool HasSpeedProfile,
    bool HasPhoto,
    Guid? ActiveConsistId)
{
    /// <summary>True when the item belongs to a consist.</summary>
    public bool InConsist => ActiveConsistId is not null;

    /// <summary>True when a DCC address is assigned.</summary>
    public bool HasDcc => DccAddress > 0;

    /// <summary>True when a decoder family is recorded.</summary>
    public bool HasDecoder => !string.IsNullOrWhiteSpace(DecoderFamily);

    /// <summary>
    /// How this unit is addressed — its road, plus its number when it has one. Equals
    /// <see cref="RoadName"/> alone for a unit with no number.
    /// </summary>
    public string RoadLabel =>
        string.IsNullOrWhiteSpace(RoadNumber) ? RoadName : $"{RoadName} {RoadNumber}";
}
