/*
 * Generic page of results with paging flags derived from its counts.
 */
namespace NorraTia.Application.Messaging.Queries;

public record PagedResult<T>
{
    public List<T> Items { get; init; } = new();
    public int TotalCount { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    /// <summary>
    /// Rounds up and needs a positive PageSize: TotalCount 45 with PageSize 20 gives 2.25, so 3
    /// pages, and HasNextPage holds on pages 1 and 2.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
    public bool HasNextPage => Page < TotalPages;
    public bool HasPreviousPage => Page > 1;
}
