/*
 * Immutable record of one industry track: its spot capacity, the cars on it now, and the pickups
 * and setouts still pending.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Industry track information for yard management
/// </summary>
public record YardIndustryInfo
{
    public required string IndustryId { get; init; } = string.Empty;
    public required string IndustryName { get; init; } = string.Empty;
    public int SpotCapacity { get; init; }
    public int CurrentCarCount { get; init; }
    public int PendingPickups { get; init; }
    public int PendingSetouts { get; init; }
}
