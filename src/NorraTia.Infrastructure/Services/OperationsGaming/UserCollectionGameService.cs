using NorraTia.Application.Common;
using NorraTia.Application.DTOs.OperationsGaming;
using NorraTia.Application.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.OperationsGaming;

/// <summary>
/// Service for accessing user's collection cars for game puzzle personalization.
/// </summary>
public class UserCollectionGameService : IUserCollectionGameService
{
    private readonly IApplicationDbContext _context;
    private readonly IFeatureService _featureService;
    private readonly ILogger<UserCollectionGameService> _logger;

    // Mapping from actual AAR types to game puzzle car types
    // Game puzzle types: BOX, HOPPER, TANK, FLAT, CABOOSE, STOCK, CENTERBEAM, AUTORACK, INTERMODAL, REEFER, GOND, OTHER
    private static readonly Dictionary<string, string> AarToPuzzleType = new(StringComparer.OrdinalIgnoreCase)
    {
        // Box Cars (XM, XP, XF)
        ["XM"] = "BOX",
        ["XP"] = "BOX",
        ["XL"] = "BOX",
        ["XF"] = "BOX",
        ["X"] = "BOX",

        // Tank Cars (T, TP, TC)
        ["T"] = "TANK",
        ["TP"] = "TANK",
        ["TC"] = "TANK",
        ["TM"] = "TANK",

        // Hopper Cars (H, HT, HK)
        ["H"] = "HOPPER",
        ["HC"] = "HOPPER",
        ["HT"] = "HOPPER",
        ["HK"] = "HOPPER",
        ["HM"] = "HOPPER",

        // Flat Cars (FM, FC, F)
        ["FM"] = "FLAT",
        ["FC"] = "FLAT",
        ["F"] = "FLAT",
        ["FD"] = "FLAT",
        ["FA"] = "FLAT",

        // Gondola Cars (G, GB)
        ["G"] = "GOND",
        ["GB"] = "GOND",
        ["GS"] = "GOND",
        ["GA"] = "GOND",

        // Reefer Cars (RS, RP, RB)
        ["RS"] = "REEFER",
        ["RP"] = "REEFER",
        ["RB"] = "REEFER",
        ["R"] = "REEFER",

        // Caboose
        ["N"] = "CABOOSE",
        ["NE"] = "CABOOSE",

        // Stock Cars
        ["S"] = "STOCK",
        ["SM"] = "STOCK",

        // Autorack
        ["A"] = "AUTORACK",
        ["AM"] = "AUTORACK",

        // Intermodal
        ["P"] = "INTERMODAL",
        ["C"] = "INTERMODAL",

        // Center Beam
        ["L"] = "CENTERBEAM",
        ["LB"] = "CENTERBEAM",
    };

    public UserCollectionGameService(
        IApplicationDbContext context,
        IFeatureService featureService,
        ILogger<UserCollectionGameService> logger)
    {
        _context = context;
        _featureService = featureService;
        _logger = logger;
    }

    /// <summary>
    /// The limit is applied after filtering and ranking, so a Rookie user gets up to 5 cars in
    /// total across all requested types, not 5 per type.
    /// </summary>
    public async Task<List<GameCarDto>> GetUserCarsForPuzzleAsync(
        Guid userId,
        List<string> requiredCarTypes,
        string? preferredScale = null,
        CancellationToken ct = default)
    {
        // Get user's car limit based on subscription
        var carLimit = await GetCarLimitForUserAsync(userId, ct);

        // With a zero limit the database is never queried, so free and inactive users cost no
        // collection lookup.
        if (carLimit == 0)
        {
            _logger.LogDebug("User {UserId} has no car limit (free tier)", userId);
            return new List<GameCarDto>();
        }

        // CreatedBy is stored as text, so the Guid is converted once before the query rather than
        // compared as a Guid.
        var userIdString = userId.ToString();

        // Build query - rolling stock only (cabooses, freight cars, locomotives)
        var query = _context.RollingStocks
            .AsNoTracking()
            .Where(rs => rs.CreatedBy == userIdString)
            .Where(rs => rs.Type == NorraTia.Domain.Enums.RollingStockType.Car
                      || rs.Type == NorraTia.Domain.Enums.RollingStockType.Caboose
                      || rs.Type == NorraTia.Domain.Enums.RollingStockType.Locomotive)
            .Where(rs => rs.DeletedAt == null);

        // Filter by scale if specified
        if (!string.IsNullOrEmpty(preferredScale))
        {
            // Scale is matched exactly as stored; null or empty preferredScale keeps cars of every
            // scale.
            query = query.Where(rs => rs.Scale == preferredScale);
        }

        // Note: No photo filter — all cars from user's collection are acceptable for puzzles,
        // even without a photo. The puzzle mapping matches by car type, not photo.
        // Cars with photos are prioritized first in the ordering below.

        // Materialize all collection cars first, then map car types in memory.
        // MapAarToGameType uses a static Dictionary lookup that cannot be translated to SQL.
        var allCollectionCars = await query
            .Select(rs => new
            {
                rs.Id,
                rs.ReportingMark,
                rs.RoadName,
                rs.AarType,
                rs.Scale,
                rs.PurchaseDate,
                rs.CurrentValue,
                Photo = _context.Photos
                    .Where(p => p.EntityId == rs.Id
                        && p.EntityType == "RollingStock"
                        && p.IsPrimary
                        && p.DeletedAt == null)
                    .Select(p => new { p.ThumbnailUrl, p.StorageUrl })
                    .FirstOrDefault()
            })
            .ToListAsync(ct);

        // Map AAR types to game puzzle types in memory, then filter by required types
        var carsForPuzzle = allCollectionCars
            .Select(rs => new GameCarDto
            {
                AssetId = rs.Id,
                ReportingMark = rs.ReportingMark ?? string.Empty,
                RoadName = rs.RoadName ?? string.Empty,
                GameCarType = MapAarToGameType(rs.AarType),
                PhotoUrl = rs.Photo?.ThumbnailUrl,
                FullPhotoUrl = rs.Photo?.StorageUrl,
                Scale = rs.Scale ?? string.Empty,
                HasPhoto = rs.Photo != null,
                AarType = rs.AarType,
                DateAcquired = rs.PurchaseDate,
                EstimatedValue = rs.CurrentValue
            })
            .Where(c => requiredCarTypes.Contains(c.GameCarType, StringComparer.OrdinalIgnoreCase))
            // Photo cars first (look better in puzzles), then by value descending
            .OrderByDescending(c => c.HasPhoto)
            .ThenByDescending(c => c.EstimatedValue ?? 0)
            .Take(carLimit)
            .ToList();

        // The limit logged may be int.MaxValue for unlimited tiers.
        _logger.LogInformation(
            "Found {Count} matching cars for user {UserId} (limit: {Limit}, requested types: {Types})",
            carsForPuzzle.Count, userId, carLimit,
            string.Join(", ", requiredCarTypes));

        return carsForPuzzle;
    }

    public async Task<PuzzleCarMapping> MapPuzzleCarsToUserInventoryAsync(
        Guid userId,
        List<(string CarId, string CarType)> puzzleCarRequirements,
        string? preferredScale = null,
        CancellationToken ct = default)
    {
        // Extract unique required types
        var requiredTypes = puzzleCarRequirements
            .Select(c => c.CarType)
            .Distinct()
            .ToList();

        // Get all user's matching cars
        var userCars = await GetUserCarsForPuzzleAsync(userId, requiredTypes, preferredScale, ct);

        // Group user cars by type for efficient lookup
        var carsByType = userCars
            .GroupBy(c => c.GameCarType, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        var mappedCars = new List<MappedCar>();
        var unmappedTypes = new List<string>();

        // Slots are filled in the order given, so earlier slots receive the photographed,
        // higher-value cars ranked first by GetUserCarsForPuzzleAsync.
        foreach (var (puzzleCarId, requiredType) in puzzleCarRequirements)
        {
            GameCarDto? userCar = null;

            // Slots whose type had no owned car, or whose cars were all used by earlier slots, get
            // a null UserCar; the Count check covers a list emptied by earlier slots.
            if (carsByType.TryGetValue(requiredType, out var availableCars) && availableCars.Count > 0)
            {
                // Take the first available car of this type
                userCar = availableCars[0];
                // Removing the car from its type's list means each collection car fills at most
                // one puzzle slot; once a type's list is empty, later slots of that type fall
                // through as unmapped.
                availableCars.RemoveAt(0); // Remove so we don't reuse the same car
            }
            else
            {
                unmappedTypes.Add(requiredType);
            }

            mappedCars.Add(new MappedCar
            {
                PuzzleCarId = puzzleCarId,
                RequiredType = requiredType,
                UserCar = userCar // Will be null if no match found
            });
        }

        // UnmappedCarTypes is de-duplicated, but TotalGenericCars counts every unfilled slot, e.g.
        // three TANK slots with one owned tank car give one collection car, two generic cars and a
        // single "TANK" entry.
        var result = new PuzzleCarMapping
        {
            MappedCars = mappedCars,
            UnmappedCarTypes = unmappedTypes.Distinct().ToList(),
            TotalCarsFromCollection = mappedCars.Count(c => c.IsFromUserCollection),
            TotalGenericCars = mappedCars.Count(c => !c.IsFromUserCollection)
        };

        _logger.LogInformation(
            "Mapped puzzle for user {UserId}: {FromCollection}/{Total} cars from collection",
            userId, result.TotalCarsFromCollection, mappedCars.Count);

        return result;
    }

    public async Task<bool> CanPersonalizePuzzleAsync(
        Guid userId,
        List<string> requiredCarTypes,
        CancellationToken ct = default)
    {
        // First check if user has any car limit
        var carLimit = await GetCarLimitForUserAsync(userId, ct);
        // Duplicates the zero-limit check inside GetUserCarsForPuzzleAsync, which fetches the
        // subscription a second time.
        if (carLimit == 0)
        {
            return false; // Free tier - no personalization
        }

        // Check if user has any matching cars
        var cars = await GetUserCarsForPuzzleAsync(userId, requiredCarTypes, null, ct);
        // Scale is not filtered here, so this can return true even when a later call with a
        // preferredScale finds no cars.
        return cars.Count > 0;
    }

    public async Task<int> GetCarLimitForUserAsync(Guid userId, CancellationToken ct = default)
    {
        var subscription = await _featureService.GetSubscriptionAsync(userId);

        // A missing subscription is treated the same as an inactive one: limit 0.
        if (subscription == null || !subscription.IsActive)
        {
            return 0; // Free tier or inactive subscription
        }

        // int.MaxValue means no cap, since Take simply returns every matching car; unknown tiers
        // fall to 0 and so get no personalization.
        return subscription.Tier switch
        {
            Domain.Enums.SubscriptionTier.Free => 0, // No personalization for free tier
            Domain.Enums.SubscriptionTier.Rookie => 5, // 5 cars for Rookie
            Domain.Enums.SubscriptionTier.Conductor => 15, // 15 cars for Conductor
            Domain.Enums.SubscriptionTier.Engineer => int.MaxValue, // Unlimited for Engineer
            Domain.Enums.SubscriptionTier.Hogger => int.MaxValue, // Unlimited
            Domain.Enums.SubscriptionTier.Hoghead => int.MaxValue, // Unlimited
            Domain.Enums.SubscriptionTier.Historian => int.MaxValue, // Unlimited
            _ => 0
        };
    }

    /// <summary>
    /// Maps actual AAR car type to game puzzle car type.
    /// </summary>
    private static string MapAarToGameType(string? aarType)
    {
        // Null or blank AAR types map to OTHER, so they only match when OTHER is among the
        // requested types.
        if (string.IsNullOrEmpty(aarType))
            return "OTHER";

        // Trimming removes stray spaces from stored codes; the dictionary already ignores case.
        var trimmed = aarType.Trim().ToUpperInvariant();

        // Direct lookup
        if (AarToPuzzleType.TryGetValue(trimmed, out var puzzleType))
            return puzzleType;

        // Try first character match (common AAR format: first char is car class)
        if (trimmed.Length >= 1)
        {
            // Fallback to the leading letter: a code such as "XMB" that has no exact entry still
            // maps to BOX through "X", while a code whose first letter has no entry (for example
            // "D...") becomes OTHER.
            var firstChar = trimmed[0].ToString();
            if (AarToPuzzleType.TryGetValue(firstChar, out var classType))
                return classType;
        }

        return "OTHER";
    }
}
