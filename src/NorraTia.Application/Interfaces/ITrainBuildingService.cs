
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing advanced train building with HOSELR formation
/// </summary>
public interface ITrainBuildingService
{
    /// <summary>
    /// Build a consist respecting formation segments and constraints
    /// </summary>
    Task<TrainBuildResult> BuildTrainAsync(
        BuildTrainRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Calculate power requirements based on tonnage, grade, and terrain
    /// </summary>
    Task<PowerRequirement> CalculatePowerAsync(
        Guid trainId,
        CancellationToken ct = default);

    /// <summary>
    /// Generate switchlists for yard staging and loco positioning
    /// </summary>
    Task<List<TrainSwitchlistDto>> GenerateSwitchlistsAsync(
        Guid trainId,
        CancellationToken ct = default);
}
