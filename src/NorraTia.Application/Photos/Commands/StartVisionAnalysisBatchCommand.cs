/*
 * Carries the photo IDs to analyse; null or empty selects pending photos automatically.
 */
using NorraTia.Application.Photos.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Photos.Commands;

public sealed record StartVisionAnalysisBatchCommand(IReadOnlyCollection<Guid> PhotoIds) : ICommand<VisionBatchDto>;
