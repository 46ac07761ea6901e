/*
 * Holds the rules and levels JSON for one graph node in a layout, scoped to an organization, along
 * with a collection of member rows. Create checks the ids and the name. The setters then replace
 * the JSON values whole and stamp UpdatedAt.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Track-graph control point. Per graph node, a ControlTable row holds
/// its rules and levels as JSON.
/// </summary>
public class ControlTable : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public Guid GraphNodeId { get; private set; }
    public string? RulesJson { get; private set; }
    public string? LevelsJson { get; private set; }

    /// <summary>
    /// Members assigned to this control table.
    /// </summary>
    public virtual ICollection<ControlTableMember> Members { get; private set; } =
        new List<ControlTableMember>();

    /// <summary>
    /// Only Create builds a table from outside the class, so the ids and name are always checked at
    /// that point.
    /// </summary>
    private ControlTable() { }

    public static ControlTable Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        Guid graphNodeId)
    {
        // The empty Guid counts as missing for all three ids. They are checked before the name.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (layoutId == Guid.Empty)
            throw new ArgumentException("LayoutId is required.", nameof(layoutId));
        if (graphNodeId == Guid.Empty)
            throw new ArgumentException("GraphNodeId is required.", nameof(graphNodeId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));

        return new ControlTable
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name.Trim(),
            GraphNodeId = graphNodeId,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Stored exactly as given, with no JSON check and no trimming. Null clears the rules.
    /// </summary>
    public void SetRules(string? rulesJson)
    {
        RulesJson = rulesJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Like SetRules, this stores the value as given, and null clears the levels.
    /// </summary>
    public void SetLevels(string? levelsJson)
    {
        LevelsJson = levelsJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
