using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Archives;

/// <summary>
/// A filtered, sorted page of an organisation's archive records, read by a member of that
/// organisation. SortBy is one of name, catalognumber, archivetype, datefrom, createdat.
/// </summary>
public class GetArchivesListQuery : IQuery<Result<GetArchivesListResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public ArchiveType? ArchiveType { get; set; }
    public string? Railroad { get; set; }
    public DateTime? DateFromStart { get; set; }
    public DateTime? DateFromEnd { get; set; }
    public bool? IsPubliclyVisible { get; set; }
    public bool? IsDigitized { get; set; }
    public string? SearchTerm { get; set; }
    public string SortBy { get; set; } = "name";
    public bool SortDescending { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class GetArchivesListResult
{
    public List<ArchiveListDto> Archives { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}
