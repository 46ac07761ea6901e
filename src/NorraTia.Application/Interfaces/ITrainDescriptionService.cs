/*
 * Matches trains in a layout against TrainDescription criteria and checks vehicle group
 * membership. It also keeps a per-layout registry of descriptions and scores similarity between
 * pairs of trains.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing train descriptions and categorization.
/// </summary>
public interface ITrainDescriptionService
{
    // Train Matching
    bool MatchesTrain(Guid layoutId, Guid trainId, TrainDescription description);
    IReadOnlyList<Guid> FindMatchingTrains(Guid layoutId, TrainDescription description);
    IReadOnlyList<TrainDescription> GetMatchingDescriptions(Guid layoutId, Guid trainId);

    // Categorization
    bool IsInVehicleGroup(Guid layoutId, Guid trainId, VehicleGroup group);
    IReadOnlyList<VehicleGroup> GetVehicleGroups(Guid layoutId, Guid trainId);

    // Description Registry
    void RegisterDescription(Guid layoutId, TrainDescription description);
    void UnregisterDescription(Guid layoutId, Guid descriptionId);
    IReadOnlyList<TrainDescription> GetAllDescriptions(Guid layoutId);
    /// <summary>
    /// This takes no layout id, so templates are shared across layouts, unlike registered
    /// descriptions.
    /// </summary>
    IReadOnlyList<TrainDescription> GetPredefinedTemplates();

    // Similar Trains
    float CalculateSimilarity(Guid layoutId, Guid trainId1, Guid trainId2);
    /// <summary>
    /// The result is a nullable Guid, so it may name no train at all.
    /// </summary>
    Guid? FindMostSimilarTrain(Guid layoutId, Guid referenceTrainId, IEnumerable<Guid> candidateTrainIds);
}
