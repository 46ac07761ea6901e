using NorraTia.Application.DTOs.Moderation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Moderation;

/// <summary>
/// A page of user reports, newest first, optionally only those with the given Status.
/// </summary>
public class GetUserReportsQuery : IQuery<GetUserReportsResult>
{
    public string? Status { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class GetUserReportsResult
{
    public bool Success { get; set; }
    public List<UserReportDto> Reports { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
