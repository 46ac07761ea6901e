using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Operations.Npc;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations.Npc;

/// <summary>
/// ADR-0180 — owner-gated promotion of a demo session skill to the organization's
/// venue playbook (the role/era baseline, ADR-0176 D3/D4): load the candidate, create the
/// baseline, and mark the source skill Promoted in one SaveChangesAsync. Only an
/// organization Owner (OrganizationRole.Owner) may call this handler — the caller supplies
/// no org id (resolved from CurrentTenantId) and any attempt by a non-Owner member is
/// rejected before anything is written. Promoting a skill whose <c>(org, role, era, path)</c>
/// already has an active baseline retires the prior one first.
/// </summary>
public record PromoteSessionSkillCommand : ICommand<Result<PromoteSessionSkillResult>>
{
    /// <summary>The session skill to promote.</summary>
    public Guid SessionSkillId { get; init; }
    public string RoleCode { get; init; } = string.Empty;
    /// <summary>Supplied by the caller from the session's sim date at promotion time
    /// (ADR-0166 X3) — the baseline's era must match what its session injects by.</summary>
    public RailroadEra Era { get; init; }
    /// <summary>Optional owner note recorded on the baseline.</summary>
    public string? PromotionNotes { get; init; }
}

public record PromoteSessionSkillResult
{
    public Guid BaselineId { get; init; }
    /// <summary>True when a prior active baseline for the same (org, role, era, path) was
    /// retired as part of this promotion.</summary>
    public bool ReplacedPriorBaseline { get; init; }
}

public class PromoteSessionSkillCommandValidator : AbstractValidator<PromoteSessionSkillCommand>
{
    public PromoteSessionSkillCommandValidator()
    {
        RuleFor(x => x.SessionSkillId).NotEmpty();
        RuleFor(x => x.RoleCode).NotEmpty().MaximumLength(64);
    }
}

public class PromoteSessionSkillCommandHandler
    : ICommandHandler<PromoteSessionSkillCommand, Result<PromoteSessionSkillResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<PromoteSessionSkillCommandHandler> _logger;

    public PromoteSessionSkillCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        ILogger<PromoteSessionSkillCommandHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<Result<PromoteSessionSkillResult>> HandleAsync(
        PromoteSessionSkillCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.SessionSkillId == Guid.Empty)
            return Result<PromoteSessionSkillResult>.Failure("SessionSkillId is required.");
        if (string.IsNullOrWhiteSpace(command.RoleCode))
            return Result<PromoteSessionSkillResult>.Failure("RoleCode is required.");

        // The organization comes only from the tenant context, so a caller cannot aim the
        // promotion at another organization; a null or empty tenant stops here before any query.
        var organizationId = _context.CurrentTenantId;
        if (organizationId == null || organizationId == Guid.Empty)
            return Result<PromoteSessionSkillResult>.Failure("No organization context.");

        var actingUserId = _currentUser.UserId;

        // Owner gate: only an organization Owner promotes a skill to the venue's baseline —
        // a non-Owner member, or anyone without a membership row in this organization, cannot.
        var membership = await _context.OrganizationMemberships
            .FirstOrDefaultAsync(
                m => m.OrganizationId == organizationId && m.UserId == actingUserId,
                cancellationToken);

        // A missing membership row and a non-Owner role get the same failure, so nothing is
        // written for either.
        if (membership == null || membership.Role != OrganizationRole.Owner)
            return Result<PromoteSessionSkillResult>.Failure(
                "Only an organization Owner may promote a skill to the baseline (ADR-0176 D4).");

        // Soft-deleted skills are treated as not found. The lookup matches on the id alone, not on
        // the tenant.
        var skill = await _context.NpcSessionSkills
            .FirstOrDefaultAsync(s => s.Id == command.SessionSkillId && s.DeletedAt == null, cancellationToken);

        if (skill == null)
            return Result<PromoteSessionSkillResult>.Failure("Session skill not found.");

        // The trimmed code is used both to match prior baselines and on the new row, so " FRA-109
        // " and "FRA-109" count as the same role.
        var roleCode = command.RoleCode.Trim();

        // A fresh promotion supersedes any prior active baseline for the same
        // (org, role, era, path) rather than adding a parallel row.
        var priorBaselines = await _context.NpcRoleSkillBaseline
            .Where(b => b.OrganizationId == organizationId
                        && b.RoleCode == roleCode
                        && b.Era == command.Era
                        && b.Path == skill.Path
                        && b.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Retire records the acting user id as a string, the same form used for createdBy on the
        // new baseline.
        foreach (var prior in priorBaselines)
            prior.Retire(actingUserId.ToString());

        // Copies name, description and effectiveness from the skill, linking back to it through
        // sourceSessionSkillId.
        var baseline = NpcRoleSkillBaseline.Promote(
            organizationId: organizationId.Value,
            roleCode: roleCode,
            era: command.Era,
            path: skill.Path,
            name: skill.Name,
            description: skill.Description,
            promotedByUserId: actingUserId,
            sourceSessionSkillId: skill.Id,
            effectiveness: skill.Effectiveness,
            promotionNotes: command.PromotionNotes,
            createdBy: actingUserId.ToString());

        _context.NpcRoleSkillBaseline.Add(baseline);
        skill.Promote();

        // The retirements, the new baseline and the skill's Promoted state are saved together in
        // this one SaveChangesAsync; nothing is persisted if an earlier step returns.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Promoted session skill {SkillId} ({Path}) to baseline {BaselineId} for (org {Org}, role {Role}, era {Era}) by owner {User}; replaced {Prior} prior baseline(s).",
            skill.Id, skill.Path, baseline.Id, organizationId, roleCode, command.Era,
            actingUserId, priorBaselines.Count);

        // True when one or more earlier baselines were retired; with, say, two retired, the log
        // line reports 2 while this flag is simply true.
        return Result<PromoteSessionSkillResult>.Success(new PromoteSessionSkillResult
        {
            BaselineId = baseline.Id,
            ReplacedPriorBaseline = priorBaselines.Count > 0,
        });
    }
}
