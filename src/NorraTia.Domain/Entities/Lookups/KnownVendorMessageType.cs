/*
 * Describes one message code a known driver can emit, tagged with a category and a disclosure
 * level. Create checks the required strings and limits the disclosure level to the fixed list in
 * AllowedDisclosureLevels; nothing can change the record afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.Domain.Entities.Lookups;

/// <summary>
/// A vendor-specific message-type code for a known driver.
/// </summary>
public sealed class KnownVendorMessageType
{
    /// <summary>
    /// The exact strings accepted as DisclosureLevel; the error message in Create is built from
    /// this list, so adding an entry updates both.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedDisclosureLevels = new[]
    {
        "public", "licensed-only", "internal"
    };

    public string DriverId { get; private set; } = null!;
    public string MessageCode { get; private set; } = null!;
    public string DisplayName { get; private set; } = null!;
    /// <summary>
    /// Create never checks this, so it can hold an empty string or null.
    /// </summary>
    public string Description { get; private set; } = null!;
    public string Category { get; private set; } = null!;
    public string DisclosureLevel { get; private set; } = null!;

    private KnownVendorMessageType() { }

    public static KnownVendorMessageType Create(
        string driverId,
        string messageCode,
        string displayName,
        string description,
        string category,
        string disclosureLevel)
    {
        if (string.IsNullOrWhiteSpace(driverId)) throw new ArgumentException("driverId is required", nameof(driverId));
        if (string.IsNullOrWhiteSpace(messageCode)) throw new ArgumentException("messageCode is required", nameof(messageCode));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("displayName is required", nameof(displayName));
        if (string.IsNullOrWhiteSpace(category)) throw new ArgumentException("category is required", nameof(category));
        // Contains compares ordinally and case-sensitively, so "Public" or " public" throw, and a
        // null level also throws here rather than being stored.
        if (!AllowedDisclosureLevels.Contains(disclosureLevel))
            throw new ArgumentException(
                $"disclosureLevel must be one of: {string.Join(", ", AllowedDisclosureLevels)}",
                nameof(disclosureLevel));

        return new KnownVendorMessageType
        {
            DriverId = driverId,
            MessageCode = messageCode,
            DisplayName = displayName,
            Description = description,
            Category = category,
            DisclosureLevel = disclosureLevel
        };
    }
}
