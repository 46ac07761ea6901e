namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for creating and resolving public access IDs
/// </summary>
public interface IPublicAccessService
{
    /// <summary>
    /// Gets or creates a public access ID for an entity
    /// </summary>
    Task<string> GetOrCreatePublicIdAsync(
        string entityType,
        Guid entityId,
        Guid organizationId,
        Guid createdById,
        DateTime? expiresAt = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a public ID to the entity info
    /// </summary>
    Task<PublicEntityInfo?> ResolvePublicIdAsync(
        string publicId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records an access to a public entity (for analytics)
    /// </summary>
    Task RecordAccessAsync(
        string publicId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a public access ID
    /// </summary>
    Task DeactivateAsync(
        string entityType,
        Guid entityId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a public access ID
    /// </summary>
    Task ActivateAsync(
        string entityType,
        Guid entityId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a public access ID
    /// </summary>
    Task DeleteAsync(
        string entityType,
        Guid entityId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the current public ID for an entity (if exists)
    /// </summary>
    Task<string?> GetPublicIdAsync(
        string entityType,
        Guid entityId,
        CancellationToken cancellationToken = default);
}
