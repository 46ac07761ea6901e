/*
 * Stores a named, tenant-scoped automation script for a layout, together with its optional
 * variables, conditions, trigger settings and usage statistics. Create requires only a non-blank
 * name. The script and trigger values are stored as plain strings without parsing or checking, and
 * each later method stamps UpdatedAt.
 */
namespace NorraTia.Domain.Entities;

using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

/// <summary>
/// RailCommand macro - reusable automation script
/// </summary>
public class OperationsMacro : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    // Foreign keys
    public Guid LayoutId { get; private set; }

    /// <summary>
    /// Optional owner; Create leaves it null when no user is passed, and no other method changes
    /// it.
    /// </summary>
    public Guid? UserId { get; private set; }

    // Navigation properties
    public virtual Layout Layout { get; private set; } = null!;

    public virtual ApplicationUser? User { get; private set; }

    // Macro Details
    public string Name { get; private set; } = string.Empty;

    public string? Description { get; private set; }

    public string? Category { get; private set; }

    // Script
    public string Script { get; private set; } = string.Empty;

    public string? Variables { get; private set; }

    public string? Conditions { get; private set; }

    // Trigger
    public string? TriggerType { get; private set; } // Manual, Event, Time, Condition

    public string? TriggerCondition { get; private set; }

    // Status
    public bool IsActive { get; private set; } = true;

    // Usage
    public int ExecutionCount { get; private set; }

    public DateTime? LastExecuted { get; private set; }

    private OperationsMacro() { }

    /// <summary>
    /// Only the name is validated; an empty script or a Guid.Empty layout or organization is
    /// accepted as given.
    /// </summary>
    public static OperationsMacro Create(
        Guid layoutId,
        Guid organizationId,
        string name,
        string script,
        Guid? userId = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Macro name is required", nameof(name));

        return new OperationsMacro
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            UserId = userId,
            Name = name,
            Script = script,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Omitted variables and conditions are reset to null rather than kept, so callers must pass
    /// the current values to keep them.
    /// </summary>
    public void UpdateScript(string script, string? variables = null, string? conditions = null)
    {
        Script = script;
        Variables = variables;
        Conditions = conditions;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTrigger(string triggerType, string? triggerCondition = null)
    {
        // The trigger type is stored without checking it against any list of values.
        TriggerType = triggerType;
        TriggerCondition = triggerCondition;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordExecution()
    {
        ExecutionCount++;
        // Reads the clock separately from the next line, so LastExecuted and UpdatedAt may differ
        // by a tick.
        LastExecuted = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }
}
