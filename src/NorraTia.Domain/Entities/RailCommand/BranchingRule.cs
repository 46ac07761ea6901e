/*
 * Stores one routing rule for a junction node in a layout: a JSON condition, a priority and the
 * edge it prefers. Create checks only that the condition text is not blank. Every other value is
 * stored as given.
 */
namespace NorraTia.Domain.Entities.RailCommand;

using NorraTia.SharedKernel;

/// <summary>
/// Rule-based routing at junctions.
/// </summary>
public class BranchingRule : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }

    public Guid JunctionNodeId { get; private set; }

    /// <summary>
    /// Stored as given, so Create accepts any int, including a negative one.
    /// </summary>
    public int Priority { get; private set; }

    /// <summary>
    /// JSON condition evaluator (e.g., { "car_type": "boxcar", "destination": "chicago" })
    /// </summary>
    public string ConditionJson { get; private set; } = string.Empty;

    public Guid PreferredEdgeId { get; private set; }

    private BranchingRule() { }

    public static BranchingRule Create(
        Guid organizationId,
        Guid layoutId,
        Guid junctionNodeId,
        int priority,
        string conditionJson,
        Guid preferredEdgeId)
    {
        // Only blankness is checked here. The JSON is not parsed, so malformed text is stored
        // unchanged.
        if (string.IsNullOrWhiteSpace(conditionJson))
        {
            throw new ArgumentException("Condition JSON is required", nameof(conditionJson));
        }

        return new BranchingRule
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            JunctionNodeId = junctionNodeId,
            Priority = priority,
            ConditionJson = conditionJson,
            PreferredEdgeId = preferredEdgeId,
            CreatedAt = DateTime.UtcNow
        };
    }
}
