/*
 * Lists photos still waiting for vision analysis. It filters the GetAllAsync result in memory to
 * Pending, non-deleted photos, orders them oldest first by CreatedAt, and maps each one through
 * Map into a VisionPhotoDto.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Application.Photos.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Photos.Queries.Handlers;

public sealed class GetPendingVisionPhotosQueryHandler : IQueryHandler<GetPendingVisionPhotosQuery, IReadOnlyList<VisionPhotoDto>>
{
    private readonly IUnitOfWork _uow;

    public GetPendingVisionPhotosQueryHandler(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<IReadOnlyList<VisionPhotoDto>> HandleAsync(GetPendingVisionPhotosQuery query, CancellationToken cancellationToken)
    {
        var photos = await _uow.Photos.GetAllAsync(cancellationToken);
        return photos
            .Where(p => p.VisionStatus == VisionProcessingStatus.Pending && p.DeletedAt == null)
            .OrderBy(p => p.CreatedAt)
            .Select(Map)
            .ToList();
    }

    /// <summary>
    /// A missing thumbnail becomes an empty string and the enum status becomes its name. The
    /// failure, token and cost fields are always null here, since no entity values are read for
    /// them.
    /// </summary>
    private static VisionPhotoDto Map(Photo p)
    {
        return new VisionPhotoDto
        {
            Id = p.Id,
            FileName = p.FileName,
            ThumbnailUrl = p.ThumbnailUrl ?? string.Empty,
            VisionStatus = p.VisionStatus.ToString(),
            RequiresReview = p.RequiresReview,
            AiConfidence = p.AiConfidence.HasValue ? (double?)p.AiConfidence.Value : null,
            LastAnalyzedAtUtc = p.AnalysisCompletedAt,
            FailureReason = null,
            TokensConsumed = null,
            CostInCents = null
        };
    }
}
