/*
 * Maps Carrier onto dbo.Carriers, giving the name and the reporting, IATA and IMO codes bounded
 * lengths, keeping the operated modes as unbounded text, and storing the interchange access policy
 * as a string. Every index here ignores rows with DeletedAt set, so code uniqueness holds only
 * among live rows, and the optional codes are checked only when present.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;


public class CarrierConfiguration : BaseEntityConfiguration<Carrier>
{
    public override void Configure(EntityTypeBuilder<Carrier> builder)
    {
        base.Configure(builder);

        builder.ToTable("Carriers", "dbo");

        builder.Property(e => e.Name)
               .IsRequired()
               .HasMaxLength(200);
        builder.Property(e => e.ReportingMark).HasMaxLength(10);
        builder.Property(e => e.IataCode).HasMaxLength(4);
        builder.Property(e => e.ImoCode).HasMaxLength(20);
        // nvarchar(max) puts no length cap on this column, unlike the other text properties here.
        builder.Property(e => e.ModesOperatedJson)
               .IsRequired()
               .HasColumnType("nvarchar(max)");
        builder.Property(e => e.ParentCorporationId);
        builder.Property(e => e.PlayerLayoutId);
        builder.Property(e => e.IsNpc).IsRequired();
        builder.Property(e => e.OrganizationId);
        builder.Property(e => e.IsSynthesized).IsRequired();
        builder.Property(e => e.ProvenanceSource).HasMaxLength(200);
        builder.Property(e => e.ProvenanceConfidence).HasMaxLength(20);
        builder.Property(e => e.SourceCitationId);
        builder.Property(e => e.IsPublished).IsRequired();
        builder.Property(e => e.InterchangeAccessPolicy)
               .HasConversion<string>()
               .HasMaxLength(20);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.PlayerLayoutId)
            .HasFilter("[DeletedAt] IS NULL AND [PlayerLayoutId] IS NOT NULL");

        // A reporting mark may repeat across organizations and across deleted rows, but not twice
        // among the live carriers of one organization; carriers without a mark are left out of the
        // check.
        builder.HasIndex(e => new { e.ReportingMark, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [ReportingMark] IS NOT NULL");

        builder.HasIndex(e => new { e.IataCode, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [IataCode] IS NOT NULL");

        builder.HasIndex(e => e.Name)
            .HasFilter("[DeletedAt] IS NULL");
    }
}
