/*
 * Parameterless query for all pending, non-deleted photos awaiting vision analysis.
 */
using NorraTia.Application.Photos.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Photos.Queries;

public sealed record GetPendingVisionPhotosQuery : IQuery<IReadOnlyList<VisionPhotoDto>>;
