/*
 * Connects a user's car inventory to puzzles. It lists cars matching required car types, maps each
 * puzzle car id and type pair to inventory, checks whether a puzzle can be personalized, and reads
 * a per-user car limit.
 */
using NorraTia.Application.DTOs.OperationsGaming;

namespace NorraTia.Application.Interfaces;

public interface IUserCollectionGameService
{
    Task<List<GameCarDto>> GetUserCarsForPuzzleAsync(Guid userId, List<string> requiredCarTypes, string? preferredScale = null, CancellationToken ct = default);
    Task<PuzzleCarMapping> MapPuzzleCarsToUserInventoryAsync(
        Guid userId,
        List<(string CarId, string CarType)> puzzleCarRequirements,
        string? preferredScale = null,
        CancellationToken ct = default);
    Task<bool> CanPersonalizePuzzleAsync(Guid userId, List<string> requiredCarTypes, CancellationToken ct = default);
    Task<int> GetCarLimitForUserAsync(Guid userId, CancellationToken ct = default);
}
