/*
 * Records one move of a rolling stock item between locations within an organization. Apart from
 * OrganizationId, its fields can only be set through Create. Either location may be null, the
 * mover is optional, and extra details go into a free-form metadata dictionary.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents the location history of a rolling stock item
    /// </summary>
    public class LocationHistory : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public virtual Organization Organization { get; private set; }
        public Guid RollingStockId { get; private set; }
        public virtual RollingStock RollingStock { get; private set; }
        public Guid? FromLocationId { get; private set; }
        public virtual Location? FromLocation { get; private set; }
        public Guid? ToLocationId { get; private set; }
        public virtual Location? ToLocation { get; private set; }
        public Guid? MovedById { get; private set; }
        public virtual ApplicationUser? MovedBy { get; private set; }
        public DateTime MovedAt { get; private set; }
        public string? Reason { get; private set; }
        public Dictionary<string, object?> Metadata { get; private set; } = new();

        private LocationHistory() { } // EF Core

        /// <summary>
        /// Copies every argument without checks and stores movedAtUtc as given, with no conversion.
        /// A null metadata argument becomes an empty dictionary, so Metadata is not null after
        /// Create. Unlike Location.Create, CreatedAt is not set here.
        /// </summary>
        public static LocationHistory Create(
            Guid organizationId,
            Guid rollingStockId,
            Guid? fromLocationId,
            Guid? toLocationId,
            Guid? movedById,
            DateTime movedAtUtc,
            string? reason = null,
            Dictionary<string, object?>? metadata = null)
        {
            return new LocationHistory
            {
                OrganizationId = organizationId,
                RollingStockId = rollingStockId,
                FromLocationId = fromLocationId,
                ToLocationId = toLocationId,
                MovedById = movedById,
                MovedAt = movedAtUtc,
                Reason = reason,
                Metadata = metadata ?? new Dictionary<string, object?>()
            };
        }
    }
}
