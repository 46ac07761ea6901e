/*
 * Asks for one listing's auction details, optionally for a given viewer, answered as a Result
 * wrapping AuctionDetailsDto.
 */
using System;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

public class GetAuctionDetailsQuery : IQuery<Result<AuctionDetailsDto>>
{
    public Guid ListingId { get; set; }
    public Guid? ViewerId { get; set; }
}
