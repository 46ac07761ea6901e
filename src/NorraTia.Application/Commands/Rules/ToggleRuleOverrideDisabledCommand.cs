using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Rules;

/// <summary>
/// Toggles the Disabled flag on a tenant rule override.
/// </summary>
public sealed record ToggleRuleOverrideDisabledCommand : ICommand<Result<bool>>
{
    public Guid OrganizationId { get; init; }
    public Guid OverrideId { get; init; }
    public bool Disabled { get; init; }
}

public class ToggleRuleOverrideDisabledCommandHandler : ICommandHandler<ToggleRuleOverrideDisabledCommand, Result<bool>>
{
    private readonly IApplicationDbContext _db;
    private readonly ILogger<ToggleRuleOverrideDisabledCommandHandler> _logger;

    public ToggleRuleOverrideDisabledCommandHandler(
        IApplicationDbContext db,
        ILogger<ToggleRuleOverrideDisabledCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(ToggleRuleOverrideDisabledCommand command, CancellationToken ct = default)
    {
        // DEEP AUDIT FIX M-15: IgnoreQueryFilters bypasses both the global tenant filter and the
        // DeletedAt IS NULL soft-delete filter, allowing cross-org reads and colliding with the existing
        // (RulebookId, OrganizationId, RuleCode) UNIQUE constraint on the second delete attempt.
        // Scope reads explicitly to command.OrganizationId and add the soft-delete null check.
        var entity = await _db.RuleOverrides
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(o => o.Id == command.OverrideId
                && o.OrganizationId == command.OrganizationId
                && o.DeletedAt == null, ct);
        if (entity is null)
        {
            return Result<bool>.Failure("Rule override not found.");
        }

        try
        {
            entity.Update(
                entity.OverrideExpression,
                command.Disabled,
                entity.EffectiveFrom,
                entity.EffectiveTo,
                entity.Description);
        }
        catch (ArgumentException ex)
        {
            return Result<bool>.Failure(ex.Message);
        }

        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Toggled RuleOverride {OverrideId} disabled={Disabled}", entity.Id, command.Disabled);

        return Result<bool>.Success(true);
    }
}
