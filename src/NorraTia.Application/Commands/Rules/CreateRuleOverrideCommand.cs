using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Rules;

// ============================================================================
// CreateRuleOverride command
//
// Rule overrides of any scope (global / layout / cell) auto-route through the
// per-org OrgSystem session. The caller never picks *which* session a rule
// lands in; the override always routes to OrgSystem.
//
// Validation order:
//   1. OrganizationId and SystemRuleId are non-empty.
//   2. SystemRuleId resolves to a non-deleted SystemRule.
//   3. Provision the OrgSystem session for the caller's org (idempotent).
//   4. Write the override row with the OrgSystem session's id.
// ============================================================================

/// <summary>
/// Create a new rule override for an organization. Routes through the per-org
/// OrgSystem session (provisioned on demand). Global,
/// layout-scoped, cell-scoped, and any-other-scope overrides all land in the
/// same auto-routed session.
/// </summary>
public sealed record CreateRuleOverrideCommand : ICommand<Result<Guid>>
{
    /// <summary>Tenant the override applies to.</summary>
    public Guid OrganizationId { get; init; }

    /// <summary>Identified the system rule being overridden.</summary>
    public Guid SystemRuleId { get; init; }

    /// <summary>Optional layout scope. Null + null layout-class fields = global.</summary>
    public Guid? LayoutId { get; init; }

    /// <summary>Optional org/division/subdivision/district/cell tier scope.</summary>
    public Guid? DivisionId { get; init; }
    public Guid? SubdivisionId { get; init; }
    public Guid? DistrictId { get; init; }
    public Guid? CellId { get; init; }

    /// <summary>Instance-pinned scope (CompareReference semantics).</summary>
    public Guid? ElementInstanceId { get; init; }

    /// <summary>Class-pinned scope (Compare semantics).</summary>
    public string? ElementClass { get; init; }

    /// <summary>Replacement DSL expression. Null when IsDisabled=true.</summary>
    public string? OverrideExpression { get; init; }

    /// <summary>True => override is "disable this rule", no expression needed.</summary>
    public bool IsDisabled { get; init; }

    /// <summary>Optional effective-date window.</summary>
    public DateOnly? EffectiveFrom { get; init; }
    public DateOnly? EffectiveTo { get; init; }

    /// <summary>Free-text rationale, surfaced on the override card.</summary>
    public string? Description { get; init; }
}

/// <summary>
/// Writes exactly one override row per call, always attached to the org's OrgSystem session, never
/// to a session the caller chooses.
/// </summary>
public class CreateRuleOverrideCommandHandler
    : ICommandHandler<CreateRuleOverrideCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly IOrgSystemRuleSessionProvisioner _provisioner;
    private readonly ILogger<CreateRuleOverrideCommandHandler> _logger;

    public CreateRuleOverrideCommandHandler(
        IApplicationDbContext db,
        IOrgSystemRuleSessionProvisioner provisioner,
        ILogger<CreateRuleOverrideCommandHandler> logger)
    {
        _db = db;
        _provisioner = provisioner;
        _logger = logger;
    }

    /// <summary>
    /// Request problems come back as failed Results; errors from the provisioner or
    /// SaveChangesAsync are not caught and propagate to the caller.
    /// </summary>
    public async Task<Result<Guid>> HandleAsync(
        CreateRuleOverrideCommand command,
        CancellationToken ct = default)
    {
        // ---- Step 1: required fields ----
        if (command.OrganizationId == Guid.Empty)
        {
            return Result<Guid>.Failure("Organization ID is required.");
        }

        // Checked before any database call so an empty id costs no round trip.
        if (command.SystemRuleId == Guid.Empty)
        {
            return Result<Guid>.Failure("System rule must be selected.");
        }

        // ---- Step 2: rule must exist ----
        var ruleExists = await _db.SystemRules
            .IgnoreQueryFilters()
            .AnyAsync(
                r => r.Id == command.SystemRuleId
                     && r.DeletedAt == null,
                ct);

        // Query filters are bypassed, so a soft-deleted rule is rejected by the DeletedAt check
        // alone.
        if (!ruleExists)
        {
            return Result<Guid>.Failure("Selected system rule does not exist.");
        }

        // ---- Step 3: provision OrgSystem session (idempotent) ----
        var session = await _provisioner.ProvisionAsync(command.OrganizationId, ct);

        // ---- Step 4: write the override targeting the OrgSystem session ----
        RuleOverride entity;
        try
        {
            // Field-level checks such as expression versus IsDisabled and the effective-date
            // window belong to RuleOverride.Create; only the ArgumentException it throws is turned
            // into a failed Result.
            entity = RuleOverride.Create(
                organizationId:    command.OrganizationId,
                systemRuleId:      command.SystemRuleId,
                sessionId:         session.Id,
                overrideExpression: command.OverrideExpression,
                isDisabled:        command.IsDisabled,
                layoutId:          command.LayoutId,
                divisionId:        command.DivisionId,
                subdivisionId:     command.SubdivisionId,
                districtId:        command.DistrictId,
                cellId:            command.CellId,
                elementInstanceId: command.ElementInstanceId,
                elementClass:      command.ElementClass,
                effectiveFrom:     command.EffectiveFrom,
                effectiveTo:       command.EffectiveTo,
                description:       command.Description);
        }
        catch (ArgumentException ex)
        {
            return Result<Guid>.Failure(ex.Message);
        }

        _db.RuleOverrides.Add(entity);
        // The override is saved only here, so a failed Create leaves no override row.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Created RuleOverride {OverrideId} for org {OrgId}, rule {RuleId}",
            entity.Id, command.OrganizationId, command.SystemRuleId);

        // The returned id is the new override's id, not the session's.
        return Result<Guid>.Success(entity.Id);
    }
}
