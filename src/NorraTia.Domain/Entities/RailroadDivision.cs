/*
 * Holds one railroad division that belongs to one organization and one layout and groups an
 * ordered set of subdivisions. Instances come from Create, which rejects empty ids and blank
 * names, trims the text and stamps CreatedAt. UpdateDetails later replaces every editable field in
 * one call and stamps UpdatedAt. The layout id cannot be changed after creation.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Essential entity representing a division of the railroad (top level of organization hierarchy).
/// Example: Northwest Division, Tulsa Division
/// </summary>
public class RailroadDivision : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Unlike the other properties this setter is public, so the organization can be assigned
    /// outside Create.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public string? Abbreviation { get; private set; }
    public string? Superintendent { get; private set; }
    public string? HeadquartersCity { get; private set; }
    public int SortOrder { get; private set; }
    public string? Notes { get; private set; }

    // Navigation
    public virtual ICollection<RailroadSubdivision> Subdivisions { get; private set; } = new List<RailroadSubdivision>();

    /// <summary>
    /// Leaves Name empty and Subdivisions empty, so outside code has to build instances through
    /// Create.
    /// </summary>
    private RailroadDivision() { } // For EF Core

    /// <summary>
    /// Factory method to create a new RailroadDivision.
    /// </summary>
    public static RailroadDivision Create(Guid organizationId, Guid layoutId, string name, string? abbreviation = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout ID is required", nameof(layoutId));

        // A whitespace-only name such as "   " throws, while "  Tulsa " passes and is stored as
        // "Tulsa".
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Division name is required", nameof(name));

        // Only CreatedAt is stamped here; UpdatedAt stays unset until the first UpdateDetails.
        return new RailroadDivision
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name.Trim(),
            Abbreviation = abbreviation?.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates division details.
    /// </summary>
    public void UpdateDetails(string name, string? abbreviation, string? superintendent, string? headquartersCity, int sortOrder, string? notes)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Division name is required", nameof(name));

        Name = name.Trim();
        // A null abbreviation stays null, but an empty or blank one is kept as an empty string
        // after trimming.
        Abbreviation = abbreviation?.Trim();
        Superintendent = superintendent?.Trim();
        HeadquartersCity = headquartersCity?.Trim();
        SortOrder = sortOrder;
        // Notes are stored exactly as passed, without the trimming applied to the other text
        // fields.
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }
}
