/*
 * Requests publishing a marketplace listing by id, with an optional expiry time.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace
{
    public class PublishListingCommand : ICommand<bool>
    {
        public Guid ListingId { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}
