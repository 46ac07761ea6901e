/*
 * Records a skill promoted into the baseline for one role code and era within an organization.
 * Promote is the only way to build one: it checks the required ids and text, trims them, and
 * stamps the promotion and creation times. Retiring is a soft delete through DeletedAt and
 * DeletedBy, so the row stays in storage. Promote does not retire an earlier baseline for the same
 * path itself; the older row needs its own Retire call.
 */
using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Operations.Npc;

/// <summary>
/// A session skill promoted by the organization's owner into the baseline every new NPC session
/// of that role and era starts with. A later promotion for the same path retires this one.
/// </summary>
public class NpcRoleSkillBaseline : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public string RoleCode { get; private set; } = string.Empty;
    public RailroadEra Era { get; private set; }

    public string Path { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public float Effectiveness { get; private set; } = 0.5f;

    public Guid? PromotedFromSkillId { get; private set; }
    public Guid PromotedByUserId { get; private set; }
    public DateTime PromotedAt { get; private set; }
    public string? PromotionNotes { get; private set; }

    private NpcRoleSkillBaseline() { } // EF Core

    public static NpcRoleSkillBaseline Promote(
        Guid organizationId,
        string roleCode,
        RailroadEra era,
        string path,
        string name,
        string description,
        Guid promotedByUserId,
        Guid? sourceSessionSkillId,
        float effectiveness,
        string? promotionNotes,
        string? createdBy)
    {
        // Only the organization, role code and path are required, and an empty organization id
        // counts as missing. Name and description are trimmed without a blank check.
        // PromotedByUserId and effectiveness are stored as given, with no range check on
        // effectiveness.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(roleCode))
            throw new ArgumentException("Role code is required", nameof(roleCode));
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path is required", nameof(path));

        // One clock read serves both PromotedAt and CreatedAt, so the two timestamps match
        // exactly.
        var now = DateTime.UtcNow;
        return new NpcRoleSkillBaseline
        {
            OrganizationId = organizationId,
            RoleCode = roleCode.Trim(),
            Era = era,
            Path = path.Trim(),
            Name = name.Trim(),
            Description = description.Trim(),
            Effectiveness = effectiveness,
            PromotedFromSkillId = sourceSessionSkillId,
            PromotedByUserId = promotedByUserId,
            PromotedAt = now,
            PromotionNotes = promotionNotes,
            CreatedAt = now,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Retires the baseline (soft delete); retiring it again changes nothing.
    /// </summary>
    public void Retire(string retiredBy)
    {
        // Returning early keeps the first DeletedAt and DeletedBy, so a second call by another
        // user does not overwrite who retired the baseline.
        if (DeletedAt is not null)
            return;

        DeletedAt = DateTime.UtcNow;
        DeletedBy = retiredBy;
    }
}
