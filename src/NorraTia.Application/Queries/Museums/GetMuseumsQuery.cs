/*
 * Holds the filter, paging and sort options for a museum list search. Unless the caller sets them,
 * it asks for page 1 of 50 results, sorted by name in ascending order.
 */
using System;
using NorraTia.Application.DTOs.Museums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Museums;

public class GetMuseumsQuery : IQuery<MuseumSearchResult>
{
    public string? SearchTerm { get; set; }
    public string? Country { get; set; }
    public string? RosterPublic { get; set; }
    public bool OnlyWithCoordinates { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
    public string SortBy { get; set; } = "name";

    /// <summary>
    /// The current viewer, if any.
    /// </summary>
    public Guid? UserId { get; set; }
    public bool SortDescending { get; set; }
}
