/*
 * Stores one layout automation per tenant. Its condition and action trees are kept as raw JSON
 * strings that are checked only for being non-blank, not parsed. Create sets the ids and creation
 * time, then routes every other field through Update, so both paths share the same validation.
 * Enabling and soft deletion are separate calls that do not touch the trees.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.PanelPro.Automation;

/// <summary>
/// A layout automation: when the expression tree (JSON) holds, the action tree (JSON) runs.
/// Rules run in <see cref="Priority"/> order and fire at most once per <see cref="DebounceMs"/>.
/// </summary>
public class AutomationRule : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public bool IsEnabled { get; private set; } = true;
    public string ExpressionTreeJson { get; private set; } = "{}";
    public string ActionTreeJson { get; private set; } = "{}";
    public int Priority { get; private set; }
    public int DebounceMs { get; private set; } = 1000;
    public int TriggerCount { get; private set; }
    public DateTime? LastTriggeredAt { get; private set; }

    private AutomationRule() { } // EF Core

    public static AutomationRule Create(Guid organizationId, Guid layoutId, string name, string expressionTreeJson, string actionTreeJson, int priority, int debounceMs)
    {
        var rule = new AutomationRule
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            CreatedAt = DateTime.UtcNow
        };
        // Passing a null description means a new rule starts without one. Update also sets
        // UpdatedAt, so a fresh rule has it stamped at creation, just after CreatedAt.
        rule.Update(name, null, expressionTreeJson, actionTreeJson, priority, debounceMs);
        return rule;
    }

    public void Update(string name, string? description, string expressionTreeJson, string actionTreeJson, int priority, int debounceMs)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(expressionTreeJson))
            throw new ArgumentException("Expression tree is required", nameof(expressionTreeJson));
        if (string.IsNullOrWhiteSpace(actionTreeJson))
            throw new ArgumentException("Action tree is required", nameof(actionTreeJson));
        // A debounce of zero passes this check. Priority has no range check, so negative values
        // are stored as given.
        if (debounceMs < 0)
            throw new ArgumentOutOfRangeException(nameof(debounceMs), "Debounce must not be negative");

        // Fields are assigned only after every check passes, so an Update that throws leaves the
        // rule exactly as it was.
        Name = name;
        Description = description;
        ExpressionTreeJson = expressionTreeJson;
        ActionTreeJson = actionTreeJson;
        Priority = priority;
        DebounceMs = debounceMs;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// UpdatedAt is stamped even when the flag already holds the requested value.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Soft delete; deleting again changes nothing.</summary>
    public void Delete()
    {
        // The early return keeps the original DeletedAt on a repeated call. No deleting user is
        // recorded here.
        if (DeletedAt is not null)
            return;

        DeletedAt = DateTime.UtcNow;
    }
}
