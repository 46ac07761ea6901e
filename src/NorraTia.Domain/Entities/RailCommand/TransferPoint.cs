/*
 * Binds a named connector to one graph node within an organization's layout. Create requires
 * non-empty organization, layout and node ids plus a non-blank name, trims the name, and leaves
 * both rule strings null. SetRules later replaces the entry and exit rules together.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A named off-map connector (south/north transfer node, yard connector) bound to a
/// handoff-relay graph node.
/// </summary>
public class TransferPoint : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public Guid GraphNodeId { get; private set; }
    /// <summary>
    /// Both rule strings are held as unparsed JSON text, and either may be null.
    /// </summary>
    public string? EntryRulesJson { get; private set; }
    public string? ExitRulesJson { get; private set; }

    private TransferPoint() { }

    public static TransferPoint Create(Guid organizationId, Guid layoutId, string name, Guid graphNodeId)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required.", nameof(layoutId));
        if (graphNodeId == Guid.Empty) throw new ArgumentException("GraphNodeId is required.", nameof(graphNodeId));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));

        return new TransferPoint
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name.Trim(),
            GraphNodeId = graphNodeId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Both fields are overwritten on every call, so changing only the exit rules still requires
    /// passing the current entry rules, or they become whatever value is supplied, including null.
    /// </summary>
    public void SetRules(string? entryRulesJson, string? exitRulesJson)
    {
        EntryRulesJson = entryRulesJson;
        ExitRulesJson = exitRulesJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
