using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

/// <summary>
/// A page of the auctions still open, optionally only those ending within EndingSoonHours.
/// </summary>
public class GetActiveAuctionsQuery : IQuery<Result<AuctionListResult>>
{
    public int? EndingSoonHours { get; set; }
    public string? Manufacturer { get; set; }
    public string? SearchTerm { get; set; }
    public string? SortBy { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class AuctionListResult
{
    public List<AuctionListItemDto> Auctions { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
