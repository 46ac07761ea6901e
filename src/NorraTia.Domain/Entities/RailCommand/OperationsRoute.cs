/*
 * Defines a named route on a layout for an organization, with an optional description and a
 * collection of OperationsRouteLocation entries.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class OperationsRoute : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }

    /// <summary>
    /// Initialized empty so a new route never has a null collection; Create adds no locations.
    /// </summary>
    public virtual ICollection<OperationsRouteLocation> Locations { get; private set; } = new List<OperationsRouteLocation>();

    private OperationsRoute() { }

    public static OperationsRoute Create(Guid organizationId, Guid layoutId, string name)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required.", nameof(layoutId));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));

        return new OperationsRoute
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Null is accepted and clears the description, and UpdatedAt is stamped.
    /// </summary>
    public void SetDescription(string? description)
    {
        Description = description;
        UpdatedAt = DateTime.UtcNow;
    }
}
