/*
 * Works on an import artifact directory. It loads the import preview and any saved review session,
 * saves an edited review, builds an apply preview that can target a panel id or switchboard name,
 * then applies the request. The load and preview calls may return null.
 */
namespace NorraTia.Application.SpatialGraph;

public interface ITrainControllerImportPreviewService
{
    Task<TrainControllerImportPreviewDto?> LoadAsync(string artifactDirectory, CancellationToken cancellationToken = default);
    Task<TrainControllerImportReviewSessionDto?> LoadReviewSessionAsync(string artifactDirectory, CancellationToken cancellationToken = default);
    Task<TrainControllerImportReviewSessionDto> SaveReviewSessionAsync(string artifactDirectory, TrainControllerImportReviewSessionDto session, CancellationToken cancellationToken = default);
    Task<TrainControllerImportApplyPreviewDto?> BuildApplyPreviewAsync(string artifactDirectory, Guid? targetPanelId = null, string? targetSwitchboardName = null, CancellationToken cancellationToken = default);
    Task<TrainControllerImportApplyResultDto> ApplyAsync(TrainControllerImportApplyRequest request, CancellationToken cancellationToken = default);
}
