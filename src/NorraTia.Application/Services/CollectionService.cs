/*
 * Serves two kinds of rolling-stock collections: virtual ones, computed on each call by grouping
 * an organisation's inventory by scale and by manufacturer, and stored ones, kept in the database
 * with soft-deleted membership rows. The organisation and user come from the current-user service.
 * Most read methods catch any exception, log it and return an empty list. CreateCollectionAsync
 * lets exceptions through, and so does the stored lookup in GetCollectionByIdAsync. Virtual
 * collections get deterministic ids from a SHA-256 hash of owner and name, which is how
 * GetCollectionByIdAsync can rebuild them and find one again. Adding or removing an item changes
 * the stored ItemCount by one in the same save as the membership row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

public class CollectionService : ICollectionService
{
    /// <summary>
    /// The repository supplies inventory items with their details, the context gives direct query
    /// and save access, and the current-user service supplies the organisation and user ids that
    /// scope every query.
    /// </summary>
    private readonly IRollingStockRepository _rollingStockRepository;
    private readonly IApplicationDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CollectionService> _logger;

    public CollectionService(
        IRollingStockRepository rollingStockRepository,
        IApplicationDbContext dbContext,
        ICurrentUserService currentUserService,
        ILogger<CollectionService> logger)
    {
        _rollingStockRepository = rollingStockRepository;
        _dbContext = dbContext;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Items come from the current user's organisation and are not filtered by userId. The userId
    /// only becomes OwnerId and feeds the stable id, so these collections are marked private unless
    /// userId is Guid.Empty. A missing organisation throws into the catch below, so the caller just
    /// gets an empty list.
    /// </summary>
    public async Task<List<CollectionDto>> GetUserCollectionsAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _currentUserService.OrganizationId;
            if (organizationId == Guid.Empty)
            {
                throw new InvalidOperationException("No organization context");
            }

            var items = await _rollingStockRepository.GetAllWithDetailsAsync(organizationId, cancellationToken);
            return await BuildVirtualCollectionsAsync(userId, items, "your inventory", cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting user collections for {UserId}", userId);
            return new List<CollectionDto>();
        }
    }

    public async Task<List<CollectionDto>> GetOrganizationCollectionsAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            var items = await _rollingStockRepository.GetAllWithDetailsAsync(organizationId, cancellationToken);
            // Passing Guid.Empty as owner is what marks every collection built here as public,
            // because BuildVirtualCollectionsAsync derives visibility from an empty owner.
            return await BuildVirtualCollectionsAsync(Guid.Empty, items, "the organization inventory", cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting organization collections for {OrganizationId}", organizationId);
            return new List<CollectionDto>();
        }
    }

    public async Task<CollectionDto?> GetCollectionByIdAsync(Guid collectionId, CancellationToken cancellationToken = default)
    {
        var currentUserId = _currentUserService.UserId;
        // Virtual collections get an id derived from their owner and name, so a collectionId taken
        // from an earlier call matches here while the collection still exists.
        var personalCollections = await GetUserCollectionsAsync(currentUserId, cancellationToken);
        var match = personalCollections.FirstOrDefault(c => c.Id == collectionId);
        if (match != null)
        {
            return match;
        }

        // If no personal collection matches, public page 1 (12 entries) is searched, and then the
        // stored collections that are public or belong to the current organisation. Null comes
        // back when none matches.
        var publicCollections = await GetPublicCollectionsAsync(1, 12, cancellationToken);
        var publicMatch = publicCollections.FirstOrDefault(c => c.Id == collectionId);
        if (publicMatch != null)
        {
            return publicMatch;
        }

        var organizationId = _currentUserService.OrganizationId;
        // Stored collections must not be soft-deleted, and must be either public or owned by the
        // caller's organisation.
        var stored = await _dbContext.Collections
            .Where(c => c.Id == collectionId && c.DeletedAt == null && (c.IsPublic || c.OrganizationId == organizationId))
            .FirstOrDefaultAsync(cancellationToken);
        return stored == null ? null : MapCollectionToDto(stored);
    }

    public async Task<List<RollingStockDto>> GetCollectionItemsAsync(Guid collectionId, CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _currentUserService.OrganizationId;
            if (organizationId == Guid.Empty)
            {
                throw new InvalidOperationException("No organization context");
            }

            // Membership rows are matched against the organisation's inventory list in memory, so
            // a row whose item is not in that list is dropped from the result.
            var allItems = await _rollingStockRepository.GetAllWithDetailsAsync(organizationId, cancellationToken);
            // Only the organisation's items that are current members of the collection are returned.
            var memberIds = await _dbContext.CollectionItems
                .Where(ci => ci.CollectionId == collectionId && ci.DeletedAt == null)
                .Select(ci => ci.RollingStockId)
                .ToListAsync(cancellationToken);
            var itemsList = allItems.Where(i => memberIds.Contains(i.Id)).ToList();

            var itemIds = itemsList.Select(i => i.Id).ToList();
            // Only primary, non-deleted photos attached to rolling-stock entities are loaded, in
            // one query for all member items.
            var photos = await _dbContext.Photos
                .Where(p => itemIds.Contains(p.EntityId) && p.EntityType == "RollingStock" && p.DeletedAt == null)
                .Where(p => p.IsPrimary)
                .ToListAsync(cancellationToken);

            // The lookup is keyed by item id. Items with no primary photo get a null
            // PrimaryPhotoUrl below.
            var photoLookup = photos.ToDictionary(p => p.EntityId, p => p.StorageUrl);

            // Type and Condition are sent as their enum names. Tags are copied into a new list,
            // and a null tag set becomes an empty list.
            return itemsList.Select(item => new RollingStockDto
            {
                Id = item.Id,
                RoadName = item.RoadName,
                RoadNumber = item.RoadNumber,
                ModelNumber = item.ModelNumber,
                Manufacturer = item.Manufacturer,
                Scale = item.Scale,
                Type = item.Type.ToString(),
                PrimaryPhotoUrl = photoLookup.ContainsKey(item.Id) ? photoLookup[item.Id] : null,
                Condition = item.Condition.ToString(),
                PurchasePrice = item.PurchasePrice,
                CurrentValue = item.CurrentValue,
                Tags = item.Tags?.ToList() ?? new List<string>()
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting collection items");
            return new List<RollingStockDto>();
        }
    }

    /// <summary>
    /// Unlike add and remove, a missing organisation throws here instead of returning a result. The
    /// current user becomes the owner, and visibility is applied after creation. The result goes
    /// through MapCollectionToDto, so statistics such as value and views come back as zero.
    /// </summary>
    public async Task<CollectionDto> CreateCollectionAsync(
        string name,
        string description,
        bool isPublic,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        var userId = _currentUserService.UserId;

        if (organizationId == Guid.Empty)
        {
            throw new InvalidOperationException("No organization context");
        }

        var collection = Collection.Create(
            organizationId: organizationId,
            userId: userId,
            name: name,
            description: description);

        collection.SetVisibility(isPublic);

        await _dbContext.Collections.AddAsync(collection, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return MapCollectionToDto(collection);
    }

    /// <summary>
    /// Returns false when there is no organisation, or when the collection or the item is missing,
    /// deleted or in another organisation. An item that is already a live member returns true
    /// without adding a row or changing the count, so repeated calls have the same effect as one.
    /// </summary>
    public async Task<bool> AddItemToCollectionAsync(
        Guid collectionId,
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _currentUserService.OrganizationId;
            if (organizationId == Guid.Empty)
            {
                return false;
            }

            var collection = await _dbContext.Collections
                .Where(c => c.Id == collectionId && c.OrganizationId == organizationId && c.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (collection == null)
            {
                return false;
            }

            var rollingStock = await _dbContext.RollingStocks
                .Where(rs => rs.Id == itemId && rs.OrganizationId == organizationId && rs.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (rollingStock == null)
            {
                return false;
            }

            var existingItem = await _dbContext.CollectionItems
                .Where(ci => ci.CollectionId == collectionId && ci.RollingStockId == itemId && ci.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (existingItem != null)
            {
                return true;
            }

            // New members go to the end of the order. With live sort orders 0, 1 and 2 the max is
            // 2 and the new row gets 3. With no live rows the max is null, falls back to -1, and
            // the first item gets 0.
            var maxSortOrder = await _dbContext.CollectionItems
                .Where(ci => ci.CollectionId == collectionId && ci.DeletedAt == null)
                .MaxAsync(ci => (int?)ci.SortOrder, cancellationToken) ?? -1;

            var collectionItem = CollectionItem.Create(
                collectionId: collectionId,
                rollingStockId: itemId,
                sortOrder: maxSortOrder + 1);

            await _dbContext.CollectionItems.AddAsync(collectionItem, cancellationToken);
            // The count increment is saved in the same SaveChangesAsync as the new row.
            collection.UpdateItemCount(collection.ItemCount + 1);
            await _dbContext.SaveChangesAsync(cancellationToken);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding item {ItemId} to collection {CollectionId}", itemId, collectionId);
            return false;
        }
    }

    /// <summary>
    /// Returns false when there is no organisation, when the collection is not found in the
    /// caller's organisation, or when the item has no live membership row.
    /// </summary>
    public async Task<bool> RemoveItemFromCollectionAsync(
        Guid collectionId,
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _currentUserService.OrganizationId;
            if (organizationId == Guid.Empty)
            {
                return false;
            }

            var collection = await _dbContext.Collections
                .Where(c => c.Id == collectionId && c.OrganizationId == organizationId && c.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (collection == null)
            {
                return false;
            }

            var collectionItem = await _dbContext.CollectionItems
                .Where(ci => ci.CollectionId == collectionId && ci.RollingStockId == itemId && ci.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (collectionItem == null)
            {
                return false;
            }

            // Removal is a soft delete: the row stays and is excluded by the DeletedAt == null
            // filters used elsewhere.
            collectionItem.DeletedAt = DateTime.UtcNow;
            // The count is clamped so it never goes below zero. A collection whose ItemCount is
            // already 0 stays at 0.
            collection.UpdateItemCount(Math.Max(collection.ItemCount - 1, 0));
            await _dbContext.SaveChangesAsync(cancellationToken);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing item {ItemId} from collection {CollectionId}", itemId, collectionId);
            return false;
        }
    }

    /// <summary>
    /// Stored collections carry no computed statistics. Featured is false, value and views are
    /// zero, there are no cover images or tags, and UpdatedAt falls back to CreatedAt when it was
    /// never set.
    /// </summary>
    private static CollectionDto MapCollectionToDto(Collection collection)
    {
        return new CollectionDto
        {
            Id = collection.Id,
            OwnerId = collection.UserId,
            Name = collection.Name,
            Description = collection.Description,
            IsPublic = collection.IsPublic,
            IsFeatured = false,
            ItemCount = collection.ItemCount,
            TotalValue = 0m,
            ViewCount = 0,
            CoverImageUrl = null,
            CreatedAt = collection.CreatedAt,
            UpdatedAt = collection.UpdatedAt ?? collection.CreatedAt,
            Tags = new List<string>(),
            CoverPhotos = new List<CollectionPhotoDto>()
        };
    }

    /// <summary>
    /// An empty inventory yields no collections. Otherwise the result holds one collection per
    /// scale, largest first, followed by up to five manufacturer collections.
    /// </summary>
    private async Task<List<CollectionDto>> BuildVirtualCollectionsAsync(
        Guid ownerId,
        IEnumerable<RollingStock> items,
        string descriptionSubject,
        CancellationToken cancellationToken = default)
    {
        var materialized = items.ToList();
        if (!materialized.Any())
        {
            return new List<CollectionDto>();
        }

        var collections = new List<CollectionDto>();
        // Visibility depends only on the owner: Guid.Empty, as used for organisation collections,
        // means public.
        var isPublic = ownerId == Guid.Empty;

        // Group by scale
        var scaleGroups = materialized
            .GroupBy(item => string.IsNullOrWhiteSpace(item.Scale) ? "Unknown" : item.Scale)
            .OrderByDescending(group => group.Count());

        // Only the first scale collection, the one with the most items, is flagged as featured.
        var featured = false;
        foreach (var group in scaleGroups)
        {
            var scaleName = group.Key;
            collections.Add(await CreateCollectionFromGroupAsync(
                ownerId,
                $"{scaleName} Scale Collection",
                $"All {scaleName} scale items in {descriptionSubject}",
                isPublic,
                group,
                isFeatured: !featured,
                additionalTags: new[] { scaleName, "scale" },
                cancellationToken: cancellationToken));
            featured = true;
        }

        // Group by manufacturer for brand collections
        var manufacturerGroups = materialized
            .Where(item => !string.IsNullOrWhiteSpace(item.Manufacturer))
            .GroupBy(item => item.Manufacturer)
            .OrderByDescending(group => group.Count())
            .Take(5);

        foreach (var group in manufacturerGroups)
        {
            var manufacturerName = group.Key;
            collections.Add(await CreateCollectionFromGroupAsync(
                ownerId,
                $"{manufacturerName} Collection",
                $"All {manufacturerName} items in {descriptionSubject}",
                isPublic,
                group,
                isFeatured: false,
                additionalTags: new[] { manufacturerName, "manufacturer" },
                cancellationToken: cancellationToken));
        }

        return collections;
    }

    /// <summary>
    /// Builds one virtual collection from a group of items. Its dates span the items' own dates,
    /// and its value and view figures are derived from the items.
    /// </summary>
    private async Task<CollectionDto> CreateCollectionFromGroupAsync(
        Guid ownerId,
        string name,
        string description,
        bool isPublic,
        IEnumerable<RollingStock> items,
        bool isFeatured = false,
        IEnumerable<string>? additionalTags = null,
        CancellationToken cancellationToken = default)
    {
        var groupedItems = items.ToList();
        var now = DateTime.UtcNow;
        // CreatedAt is the oldest item's creation time, and UpdatedAt is the newest item's update
        // or creation time. DefaultIfEmpty(now) keeps Min and Max from throwing on an empty group.
        var createdAt = groupedItems.Select(item => item.CreatedAt).DefaultIfEmpty(now).Min();
        var updatedAt = groupedItems.Select(item => item.UpdatedAt ?? item.CreatedAt).DefaultIfEmpty(now).Max();
        // Each item is valued at CurrentValue, else PurchasePrice, else zero. For example, items
        // worth 40, an unvalued item bought for 25, and an item with neither give 65.
        var totalValue = groupedItems.Sum(item => item.CurrentValue ?? item.PurchasePrice ?? 0m);
        // Views are five per item, so a group of 7 items reports 35.
        var viewCount = Math.Max(groupedItems.Count * 5, 0);

        var itemIds = groupedItems.Select(i => i.Id).ToList();
        // At most five primary photos are loaded for the group, with no ordering applied, so the
        // cover is simply the first photo the query returns.
        var itemPhotos = await _dbContext.Photos
            .Where(p => itemIds.Contains(p.EntityId) && p.EntityType == "RollingStock" && p.DeletedAt == null)
            .Where(p => p.IsPrimary)
            .Take(5)
            .ToListAsync(cancellationToken);

        var coverPhotos = itemPhotos.Select(p => new CollectionPhotoDto
        {
            Url = p.StorageUrl,
            ThumbnailUrl = p.ThumbnailUrl ?? p.StorageUrl
        }).ToList();

        var coverImage = itemPhotos.FirstOrDefault()?.StorageUrl;

        return new CollectionDto
        {
            Id = CreateStableId(ownerId, name),
            OwnerId = ownerId,
            Name = name,
            Description = description,
            IsPublic = isPublic,
            IsFeatured = isFeatured,
            ItemCount = groupedItems.Count,
            TotalValue = totalValue,
            ViewCount = viewCount,
            CoverImageUrl = coverImage,
            CoverPhotos = coverPhotos,
            CreatedAt = createdAt,
            UpdatedAt = updatedAt,
            Tags = CombineTags(groupedItems, additionalTags)
        };
    }

    /// <summary>
    /// The same owner and name always hash to the same id, so a rebuilt virtual collection keeps
    /// its id across calls. The id is the SHA-256 of the owner in "N" format, a colon and the name,
    /// and the Guid takes the first 16 bytes of that hash.
    /// </summary>
    private static Guid CreateStableId(Guid ownerId, string name)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{ownerId:N}:{name}"));
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// The group's own tags come first, then every item's tags. Blanks are removed, duplicates are
    /// removed case-insensitively keeping the first spelling, and the result is capped at 12. For
    /// example, ["HO", "scale"] plus item tags ["ho", "Freight"] gives ["HO", "scale", "Freight"].
    /// </summary>
    private static List<string> CombineTags(IEnumerable<RollingStock> items, IEnumerable<string>? additionalTags)
    {
        var tags = new List<string>();

        if (additionalTags != null)
        {
            tags.AddRange(additionalTags.Where(tag => !string.IsNullOrWhiteSpace(tag)));
        }

        foreach (var item in items)
        {
            if (item.Tags != null && item.Tags.Count > 0)
            {
                tags.AddRange(item.Tags);
            }
        }

        return tags
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();
    }

    public async Task<List<CollectionDto>> GetPublicCollectionsAsync(int page = 1, int pageSize = 12, CancellationToken cancellationToken = default)
    {
        try
        {
            // Pages are 1-based. Page 3 with a page size of 12 skips 24 rows and returns rows 25
            // to 36, newest first.
            var skip = (page - 1) * pageSize;
            var collections = await _dbContext.Collections
                .Where(c => c.IsPublic && c.DeletedAt == null)
                .OrderByDescending(c => c.CreatedAt)
                .Skip(skip)
                .Take(pageSize)
                .ToListAsync(cancellationToken);

            var collectionDtos = new List<CollectionDto>();
            foreach (var collection in collections)
            {
                collectionDtos.Add(MapCollectionToDto(collection));
            }

            return collectionDtos;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting public collections");
            return new List<CollectionDto>();
        }
    }
}

// DTOs
public class CollectionDto
{
    /// <summary>
    /// Holds either a stored collection's id or, for a virtual collection, the hash-derived id from
    /// CreateStableId.
    /// </summary>
    public Guid Id { get; set; }
    public Guid OwnerId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Null only for stored collections created with no description. Virtual collections always
    /// carry generated text.
    /// </summary>
    public string? Description { get; set; }
    public bool IsPublic { get; set; }
    public bool IsFeatured { get; set; }
    public int ItemCount { get; set; }
    public decimal TotalValue { get; set; }
    public int ViewCount { get; set; }
    public string? CoverImageUrl { get; set; }
    public List<CollectionPhotoDto> CoverPhotos { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Never null in the DTO: both mapping paths fall back to the creation time when there is no
    /// update time.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
    public List<string> Tags { get; set; } = new();
}

/// <summary>
/// Url is the full image. For virtual collections, ThumbnailUrl repeats Url when the photo has no
/// thumbnail.
/// </summary>
public class CollectionPhotoDto
{
    public string Url { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
}

/// <summary>
/// Flattened view of one inventory item for collection listings. Type and Condition hold enum names
/// as text.
/// </summary>
public class RollingStockDto
{
    public Guid Id { get; set; }
    public string? RoadName { get; set; }
    public string? RoadNumber { get; set; }
    public string? ModelNumber { get; set; }
    public string? Manufacturer { get; set; }
    public string? Scale { get; set; }
    public string? Type { get; set; }
    /// <summary>
    /// Null when the item has no non-deleted primary photo.
    /// </summary>
    public string? PrimaryPhotoUrl { get; set; }
    public string? Condition { get; set; }
    public decimal? PurchasePrice { get; set; }
    public decimal? CurrentValue { get; set; }
    public List<string> Tags { get; set; } = new();
}
