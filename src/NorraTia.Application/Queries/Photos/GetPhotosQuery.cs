/*
 * Carries the paging, filter and sort options for a paged photo listing. Paging defaults to page 1
 * with 24 items, sorting defaults to "newest", and every filter starts as null.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Photos;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Photos;

public class GetPhotosQuery : IQuery<PagedResultDto<PhotoDto>>
{
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 24;
    public string? SearchTerm { get; set; }
    public PhotoPosition? Position { get; set; }
    public string? EntityType { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public long? MinFileSize { get; set; }
    public long? MaxFileSize { get; set; }
    /// <summary>Filter on VisionStatus.</summary>
    public PhotoVisionFilter? VisionFilter { get; set; }
    public string Sort { get; set; } = "newest";
}
