namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for calculating and awarding gamification points
/// </summary>
public interface IPointsCalculationService
{
    /// <summary>
    /// Awards points to a user for completing an action
    /// </summary>
    Task AwardPointsAsync(
        Guid userId,
        Guid organizationId,
        int points,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets total points for a user within an organization
    /// </summary>
    Task<int> GetUserTotalPointsAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets detailed points breakdown for a user
    /// </summary>
    Task<DTOs.UserPointsDto> GetUserPointsBreakdownAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
