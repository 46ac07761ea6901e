/*
 * Maps incident chains to dbo.IncidentChains on top of the base configuration, recording per
 * organization where a chain started, its severity, status, era and accumulated cost.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class IncidentChainConfiguration : BaseEntityConfiguration<IncidentChain>
{
    public override void Configure(EntityTypeBuilder<IncidentChain> builder)
    {
        base.Configure(builder);

        builder.ToTable("IncidentChains", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.OriginatedAt).IsRequired();
        builder.Property(e => e.OriginatingEventId).IsRequired();
        builder.Property(e => e.Severity).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.Status).IsRequired().HasConversion<string>().HasMaxLength(20);
        // ResolvedAt is mapped without IsRequired, so its nullability follows the CLR type.
        builder.Property(e => e.ResolvedAt);
        builder.Property(e => e.TotalCostMicroCents).IsRequired();
        builder.Property(e => e.EraContext).IsRequired().HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.Description).HasMaxLength(2000);

        // All four indexes cover only rows whose DeletedAt is null, so a soft-deleted chain
        // neither blocks a live one with the same PublicId nor takes index space.
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OrganizationId, e.OriginatedAt })
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.Status).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.OriginatingEventId).HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
