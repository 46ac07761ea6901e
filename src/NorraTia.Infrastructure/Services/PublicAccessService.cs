using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implementation of public access management for sharing entities via short, neutral identifiers.
/// </summary>
public class PublicAccessService : IPublicAccessService
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<PublicAccessService> _logger;

    public PublicAccessService(IApplicationDbContext context, ILogger<PublicAccessService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Gets an existing public ID for an entity or creates a new one if it doesn't exist.
    /// </summary>
    /// <param name="entityType">The type of entity (e.g., "Report", "ReportVersion", "Inspection")</param>
    /// <param name="entityId">The ID of the entity</param>
    /// <param name="organizationId">Organization ID for isolation</param>
    /// <param name="createdById">User ID who created the token</param>
    /// <param name="expiresAt">Optional expiration date</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The public ID</returns>
    public async Task<string> GetOrCreatePublicIdAsync(
        string entityType,
        Guid entityId,
        Guid organizationId,
        Guid createdById,
        DateTime? expiresAt = null,
        CancellationToken cancellationToken = default)
    {
        // Check if token already exists for this entity
        var existingToken = await _context.PublicAccessTokens
            .FirstOrDefaultAsync(t => t.EntityType == entityType && t.EntityId == entityId && t.DeletedAt == null, cancellationToken);

        // A soft-deleted token is never reused, so after DeleteAsync the next call creates a fresh
        // token with a new public ID; organizationId, createdById and expiresAt only apply to that
        // newly created token and are ignored when one already exists.
        if (existingToken != null)
        {
            // If token exists but is inactive, reactivate it
            if (!existingToken.IsActive)
            {
                // Reactivating keeps the stored ExpiresAt, so a reactivated token that has already
                // expired still fails IsValid when resolved.
                existingToken.Activate();
                await _context.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("Reactivated public access token {PublicId} for {EntityType} {EntityId}", 
                    existingToken.PublicId, entityType, entityId);
            }

            // An active token is returned without a save, so repeated calls for a shared entity
            // cost one query and no writes.
            return existingToken.PublicId;
        }

        // Create new token
        var token = PublicAccessToken.Create(entityType, entityId, organizationId, createdById, expiresAt);
        // Lookup and insert are separate steps, so two concurrent calls for the same entity can
        // each add a token unless the store rejects the second.
        _context.PublicAccessTokens.Add(token);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created public access token {PublicId} for {EntityType} {EntityId}", 
            token.PublicId, entityType, entityId);

        return token.PublicId;
    }

    /// <summary>
    /// Resolves a public identifier to entity information.
    /// </summary>
    /// <param name="publicId">The public identifier to resolve</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Entity information if found and valid, null otherwise</returns>
    public async Task<PublicEntityInfo?> ResolvePublicIdAsync(string publicId, CancellationToken cancellationToken = default)
    {
        // Read-only lookup, so no tracking; RecordAccessAsync loads the token again with tracking
        // when the counters need changing.
        var token = await _context.PublicAccessTokens
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.PublicId == publicId && t.DeletedAt == null, cancellationToken);

        if (token == null)
        {
            _logger.LogWarning("Public ID {PublicId} not found", publicId);
            return null;
        }

        // Inactive and expired tokens both land here and give the same null as an unknown ID, so
        // callers cannot tell the cases apart.
        if (!token.IsValid())
        {
            _logger.LogWarning("Public ID {PublicId} is not valid (active: {IsActive}, expires: {ExpiresAt})", 
                publicId, token.IsActive, token.ExpiresAt);
            return null;
        }

        return new PublicEntityInfo
        {
            EntityId = token.EntityId,
            EntityType = token.EntityType,
            OrganizationId = token.OrganizationId,
            IsActive = token.IsActive,
            ExpiresAt = token.ExpiresAt
        };
    }

    /// <summary>
    /// Records access to a public token (updates access count and last accessed timestamp).
    /// This should be called when the public link is successfully resolved and accessed.
    /// </summary>
    /// <param name="publicId">The public identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task RecordAccessAsync(string publicId, CancellationToken cancellationToken = default)
    {
        // Deleted tokens are skipped, but inactive or expired ones are still counted, so callers
        // should resolve first and record only on success.
        var token = await _context.PublicAccessTokens
            .FirstOrDefaultAsync(t => t.PublicId == publicId && t.DeletedAt == null, cancellationToken);

        if (token != null)
        {
            token.RecordAccess();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Deactivates public access for an entity.
    /// </summary>
    public async Task DeactivateAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
    {
        // Matches the same entity key as GetOrCreatePublicIdAsync; a missing or deleted token is a
        // silent no-op rather than an error.
        var token = await _context.PublicAccessTokens
            .FirstOrDefaultAsync(t => t.EntityType == entityType && t.EntityId == entityId && t.DeletedAt == null, cancellationToken);

        if (token != null)
        {
            token.Deactivate();
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Deactivated public access token {PublicId} for {EntityType} {EntityId}", 
                token.PublicId, entityType, entityId);
        }
    }

    /// <summary>
    /// Reactivates public access for an entity.
    /// </summary>
    public async Task ActivateAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
    {
        // Activate leaves expiry untouched, so an expired token stays unresolvable after this
        // call.
        var token = await _context.PublicAccessTokens
            .FirstOrDefaultAsync(t => t.EntityType == entityType && t.EntityId == entityId && t.DeletedAt == null, cancellationToken);

        if (token != null)
        {
            token.Activate();
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Activated public access token {PublicId} for {EntityType} {EntityId}", 
                token.PublicId, entityType, entityId);
        }
    }

    /// <summary>
    /// Deletes a public access token.
    /// </summary>
    public async Task DeleteAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
    {
        // Deletion is a soft delete through token.Delete; every query here filters on DeletedAt ==
        // null, so the row stays stored but is never found again.
        var token = await _context.PublicAccessTokens
            .FirstOrDefaultAsync(t => t.EntityType == entityType && t.EntityId == entityId && t.DeletedAt == null, cancellationToken);

        if (token != null)
        {
            token.Delete();
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Deleted public access token {PublicId} for {EntityType} {EntityId}", 
                token.PublicId, entityType, entityId);
        }
    }

    /// <summary>
    /// Gets the public ID for an entity if it exists, otherwise returns null.
    /// Does not create a new token.
    /// </summary>
    public async Task<string?> GetPublicIdAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
    {
        // Unlike GetOrCreatePublicIdAsync this also requires IsActive, so a deactivated token
        // gives null here while GetOrCreate would reactivate it.
        var token = await _context.PublicAccessTokens
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.EntityType == entityType && t.EntityId == entityId && 
                                     t.DeletedAt == null && t.IsActive, cancellationToken);

        return token?.PublicId;
    }
}
