/*
 * Audit record of one change to an entity identified by type and id. Record validates the input,
 * trims optional strings or turns blank ones into null, and stamps ChangedAt and CreatedAt from a
 * single clock read. Apart from OrganizationId, every property is private-set and no mutator
 * exists, so a recorded row cannot be altered through this class.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Append-only audit row for DataSnapshot mutations. Not soft-deletable.
/// </summary>
public class RuleChangeEvent : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public RuleChangeEntityType EntityType { get; private set; }
    public Guid EntityId { get; private set; }
    public RuleChangeEventType ChangeType { get; private set; }
    public string? ChangedFieldsJson { get; private set; }
    public string? ChangedBy { get; private set; }
    public DateTime ChangedAt { get; private set; }
    public string? CaseyConversationId { get; private set; }
    public string? Notes { get; private set; }

    private RuleChangeEvent()
    {
    }

    public static RuleChangeEvent Record(
        Guid organizationId,
        RuleChangeEntityType entityType,
        Guid entityId,
        RuleChangeEventType changeType,
        string? changedFieldsJson = null,
        string? changedBy = null,
        string? caseyConversationId = null,
        string? notes = null)
    {
        // Only the entity id is checked; organizationId may still be Guid.Empty.
        if (entityId == Guid.Empty)
            throw new ArgumentException("EntityId is required", nameof(entityId));

        // Updated events must list the changed fields, while other change types may omit them; for
        // example, Updated with "  " throws.
        if (changeType == RuleChangeEventType.Updated && string.IsNullOrWhiteSpace(changedFieldsJson))
            throw new ArgumentException("ChangedFieldsJson is required for Updated events", nameof(changedFieldsJson));

        // A single UtcNow read keeps ChangedAt and CreatedAt exactly equal.
        var now = DateTime.UtcNow;

        // changedFieldsJson is stored exactly as passed, while the other optional strings are
        // trimmed, and blank ones become null.
        return new RuleChangeEvent
        {
            OrganizationId = organizationId,
            EntityType = entityType,
            EntityId = entityId,
            ChangeType = changeType,
            ChangedFieldsJson = changedFieldsJson,
            ChangedBy = string.IsNullOrWhiteSpace(changedBy) ? null : changedBy.Trim(),
            ChangedAt = now,
            CaseyConversationId = string.IsNullOrWhiteSpace(caseyConversationId) ? null : caseyConversationId.Trim(),
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = now
        };
    }
}
