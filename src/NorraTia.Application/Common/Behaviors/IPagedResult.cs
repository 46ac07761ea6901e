namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Interface for paginated query results.
/// </summary>
public interface IPagedResult
{
    /// <summary>
    /// Total matching items across all pages, not the count on the current page.
    /// </summary>
    int TotalCount { get; }
}
