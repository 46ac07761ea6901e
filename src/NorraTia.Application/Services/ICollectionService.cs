/*
 * Declares reads and writes over rolling-stock collections, looked up by user, organization,
 * collection id or public visibility.
 */
using NorraTia.Application.DTOs;

namespace NorraTia.Application.Services;

/// <summary>
/// Service for managing collections of rolling stock
/// </summary>
public interface ICollectionService
{
    Task<List<CollectionDto>> GetUserCollectionsAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<List<CollectionDto>> GetOrganizationCollectionsAsync(Guid organizationId, CancellationToken cancellationToken = default);
    Task<CollectionDto?> GetCollectionByIdAsync(Guid collectionId, CancellationToken cancellationToken = default);
    Task<List<RollingStockDto>> GetCollectionItemsAsync(Guid collectionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the read methods, creation takes no user or organization id.
    /// </summary>
    Task<CollectionDto> CreateCollectionAsync(string name, string description, bool isPublic, CancellationToken cancellationToken = default);
    /// <summary>
    /// Adding and removing an item both identify the collection and the item by id and report the
    /// outcome as a bool.
    /// </summary>
    Task<bool> AddItemToCollectionAsync(Guid collectionId, Guid itemId, CancellationToken cancellationToken = default);
    Task<bool> RemoveItemFromCollectionAsync(Guid collectionId, Guid itemId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pages start at 1 by default, with 12 collections per page.
    /// </summary>
    Task<List<CollectionDto>> GetPublicCollectionsAsync(int page = 1, int pageSize = 12, CancellationToken cancellationToken = default);
}
