using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to get cars available for work orders at a specific location.
/// </summary>
public class GetAvailableCarsQuery : IQuery<GetAvailableCarsResult>
{
    /// <summary>
    /// Layout ID to get cars from.
    /// </summary>
    public Guid LayoutId { get; set; }

    /// <summary>
    /// Location ID to get cars at (optional).
    /// </summary>
    public Guid? LocationId { get; set; }

    /// <summary>
    /// Optional filter by car type.
    /// </summary>
    public string? CarTypeFilter { get; set; }

    /// <summary>
    /// Optional text search.
    /// </summary>
    public string? SearchText { get; set; }
}

/// <summary>
/// Result of GetAvailableCarsQuery.
/// </summary>
public class GetAvailableCarsResult
{
    /// <summary>
    /// When Success is false, ErrorMessage carries the reason.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts as an empty list, so Cars is not null even when nothing is found.
    /// </summary>
    public List<AvailableCarDto> Cars { get; set; } = new();
    /// <summary>
    /// Set separately from Cars, so it may differ from the number of items returned.
    /// </summary>
    public int TotalCount { get; set; }
}
