/*
 * Publishes a draft rolling stock asset for the current tenant. The handler looks the asset up by
 * id, limited to the tenant's organization and excluding soft-deleted rows, then promotes it to
 * active and saves. After saving, it asks the physics precompute service to build a profile for
 * the asset. It returns false when there is no tenant or no matching asset, and true when the
 * asset was already published or has just been published. Precompute failures are logged and never
 * change the result.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Command to publish a draft rolling stock asset (promote from draft to active).
/// IDOR-protected: only publishes assets belonging to the current org.
/// </summary>
public class PublishDraftAssetCommand : ICommand<bool>
{
    public Guid AssetId { get; set; }
}

public class PublishDraftAssetCommandHandler : ICommandHandler<PublishDraftAssetCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IPhysicsPrecomputeService _physicsPrecompute;
    private readonly ILogger<PublishDraftAssetCommandHandler> _logger;

    public PublishDraftAssetCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<PublishDraftAssetCommandHandler> logger,
        IPhysicsPrecomputeService physicsPrecompute)
    {
        _context = context;
        _tenantService = tenantService;
        _physicsPrecompute = physicsPrecompute;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(PublishDraftAssetCommand command, CancellationToken cancellationToken = default)
    {
        // A missing tenant ends the call with false rather than an exception, before any database
        // access.
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            _logger.LogWarning("No tenant context for PublishDraftAssetCommand");
            return false;
        }

        // Matching on both OrganizationId and DeletedAt makes three cases return the same null:
        // another tenant's asset, a soft-deleted asset, and an unknown id. Callers cannot tell
        // these apart.
        var asset = await _context.RollingStocks
            .FirstOrDefaultAsync(
                r => r.Id == command.AssetId
                    && r.OrganizationId == tenantId.Value
                    && r.DeletedAt == null,
                cancellationToken);

        if (asset == null)
        {
            _logger.LogWarning("Asset {AssetId} not found for tenant {TenantId}", command.AssetId, tenantId);
            return false;
        }

        // This makes repeat calls idempotent. An already active asset returns true without saving
        // again or re-running precompute.
        if (!asset.IsDraft)
        {
            _logger.LogInformation("Asset {AssetId} is already published", command.AssetId);
            return true;
        }

        // Promovează draft-ul în activ
        asset.PromoteToActive();

        // Saving before precompute means the publish is persisted first, so nothing that fails
        // later can undo it.
        await _context.SaveChangesAsync(cancellationToken);

        // Precompilare fizică după publicare.
        // E best-effort: un eșec NU revine un publish deja reușit.
        try
        {
            // OperationCanceledException derives from Exception, so a cancelled precompute is also
            // caught here. It is logged as a warning, and the method still returns true.
            await _physicsPrecompute.CreateProfileAsync(asset.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Physics precompute failed for published asset {AssetId} (publish unaffected)",
                command.AssetId);
        }

        _logger.LogInformation("Published draft asset {AssetId} for tenant {TenantId}", command.AssetId, tenantId);
        return true;
    }
}
