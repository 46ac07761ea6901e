using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Rules;

/// <summary>
/// Soft-deletes a tenant rule override (override management UI).
/// </summary>
public sealed record DeleteRuleOverrideCommand : ICommand<Result<bool>>
{
    public Guid OrganizationId { get; init; }
    public Guid OverrideId { get; init; }
}

public class DeleteRuleOverrideCommandHandler : ICommandHandler<DeleteRuleOverrideCommand, Result<bool>>
{
    private readonly IApplicationDbContext _db;
    private readonly ILogger<DeleteRuleOverrideCommandHandler> _logger;

    public DeleteRuleOverrideCommandHandler(
        IApplicationDbContext db,
        ILogger<DeleteRuleOverrideCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(DeleteRuleOverrideCommand command, CancellationToken ct = default)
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

        // INVARIANT: DeletedAt is a soft-delete marker managed by the application layer, not public API
        // Soft-delete via reflection — DeletedAt has a private setter but is the
        // canonical soft-delete marker. Avoids adding a domain mutation method that
        // would expose the field via public API.
        entity.GetType().GetProperty("DeletedAt")?.SetValue(entity, DateTime.UtcNow);

        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Soft-deleted RuleOverride {OverrideId}", entity.Id);

        return Result<bool>.Success(true);
    }
}
