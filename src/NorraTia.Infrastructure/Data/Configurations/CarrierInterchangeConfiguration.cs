/*
 * Maps CarrierInterchange onto dbo.CarrierInterchanges, describing an exchange point between a
 * carrier and a counterparty at a node, with the protocol and per-diem policy held as short
 * required text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;


public class CarrierInterchangeConfiguration : BaseEntityConfiguration<CarrierInterchange>
{
    public override void Configure(EntityTypeBuilder<CarrierInterchange> builder)
    {
        base.Configure(builder);

        builder.ToTable("CarrierInterchanges", "dbo");

        builder.Property(e => e.CarrierId).IsRequired();
        builder.Property(e => e.CounterpartyCarrierId).IsRequired();
        builder.Property(e => e.InterchangeNodeId).IsRequired();
        builder.Property(e => e.ProtocolPreference)
               .IsRequired()
               .HasMaxLength(20);
        builder.Property(e => e.PerDiemPolicy)
               .IsRequired()
               .HasMaxLength(20);
        builder.Property(e => e.IsActive).IsRequired();
        builder.Property(e => e.OrganizationId).IsRequired();

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        // Among live rows a carrier can have only one interchange with a given counterparty at a
        // given node; the same pair with the two carriers swapped counts as a different row.
        builder.HasIndex(e => new { e.CarrierId, e.CounterpartyCarrierId, e.InterchangeNodeId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.InterchangeNodeId)
            .HasFilter("[DeletedAt] IS NULL");
    }
}
