using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Exhibits;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Exhibits;

/// <summary>
/// Query to search exhibits with criteria
/// </summary>
public class SearchExhibitsQuery : IQuery<Result<List<ExhibitDto>>>
{
    /// <summary>
    /// Optional museum filter
    /// </summary>
    public Guid? MuseumId { get; set; }

    /// <summary>
    /// Optional text matched against name, description and public notes
    /// </summary>
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Optional status filter
    /// </summary>
    public ExhibitStatus? Status { get; set; }

    /// <summary>
    /// Earliest start date to include
    /// </summary>
    public DateTime? StartDateFrom { get; set; }

    /// <summary>
    /// Latest start date to include
    /// </summary>
    public DateTime? StartDateTo { get; set; }

    /// <summary>
    /// Whether soft-deleted exhibits are included
    /// </summary>
    public bool IncludeDeleted { get; set; }
}
