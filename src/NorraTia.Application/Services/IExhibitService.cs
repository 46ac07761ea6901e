/*
 * Declares the lifecycle of museum exhibits: creation under a museum, edits, deletion, publishing,
 * archiving, and reads by id, by museum or through search filters. Every operation wraps its
 * outcome in a Result.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Exhibits;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

public interface IExhibitService
{
    /// <summary>
    /// A new exhibit starts in Planning status unless another is given, and itemIds can attach
    /// items when it is created.
    /// </summary>
    Task<Result<ExhibitDto>> CreateExhibitAsync(
        Guid museumId,
        string name,
        string description,
        ExhibitStatus status = ExhibitStatus.Planning,
        DateTime? startDate = null,
        DateTime? endDate = null,
        List<Guid>? itemIds = null,
        string? curatorNotes = null,
        string? publicNotes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update takes no status or item list, so within this interface status moves only through the
    /// publish and archive calls.
    /// </summary>
    Task<Result<ExhibitDto>> UpdateExhibitAsync(
        Guid id,
        string name,
        string description,
        DateTime? startDate = null,
        DateTime? endDate = null,
        string? curatorNotes = null,
        string? publicNotes = null,
        CancellationToken cancellationToken = default);

    Task<Result> DeleteExhibitAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Result<ExhibitDto>> PublishExhibitAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Result<ExhibitDto>> ArchiveExhibitAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the detail DTO, while the list methods return the plain ExhibitDto.
    /// </summary>
    Task<Result<ExhibitDetailDto>> GetExhibitAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Result<List<ExhibitDto>>> GetExhibitsByMuseumAsync(
        Guid museumId,
        ExhibitStatus? status = null,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every filter is optional, and includeDeleted defaults to false here as it does for the
    /// museum listing.
    /// </summary>
    Task<Result<List<ExhibitDto>>> SearchExhibitsAsync(
        Guid? museumId = null,
        string? searchTerm = null,
        ExhibitStatus? status = null,
        DateTime? startDateFrom = null,
        DateTime? startDateTo = null,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default);
}
