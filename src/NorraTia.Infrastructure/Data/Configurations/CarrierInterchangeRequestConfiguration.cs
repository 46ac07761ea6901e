/*
 * Maps carrier interchange requests to dbo.CarrierInterchangeRequests on top of the shared base
 * entity mapping, marking the carrier, both organization ids, the requested node, the status and
 * the request time as required. Its filtered indexes serve lookups by public id and by status for
 * each organization, and they count only rows whose DeletedAt is null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="CarrierInterchangeRequest"/> — cross-org carrier interchange handshake.
/// </summary>
public class CarrierInterchangeRequestConfiguration : BaseEntityConfiguration<CarrierInterchangeRequest>
{
    public override void Configure(EntityTypeBuilder<CarrierInterchangeRequest> builder)
    {
        base.Configure(builder);

        builder.ToTable("CarrierInterchangeRequests", "dbo");

        builder.Property(e => e.PublishedCarrierId).IsRequired();
        builder.Property(e => e.PublishedCarrierOwnerOrganizationId).IsRequired();
        builder.Property(e => e.RequestingOrganizationId).IsRequired();
        builder.Property(e => e.RequestedNodeId).IsRequired();
        builder.Property(e => e.Status).IsRequired().HasMaxLength(20);
        builder.Property(e => e.RequestedAt).IsRequired();
        builder.Property(e => e.RespondedBy).HasMaxLength(450);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // These two composite indexes let each side of a request, the carrier owner and the
        // requester, list its requests in a given status as an index seek rather than a table
        // scan.
        builder.HasIndex(e => new { e.PublishedCarrierOwnerOrganizationId, e.Status })
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.RequestingOrganizationId, e.Status })
            .HasFilter("[DeletedAt] IS NULL");
    }
}
