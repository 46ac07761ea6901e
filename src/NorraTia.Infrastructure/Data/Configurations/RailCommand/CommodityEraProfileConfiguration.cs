/*
 * Maps commodity era profiles onto the CommodityEraProfiles table, requiring the code and car-type
 * columns, storing Era as its enum name and indexing live rows by RspCode and by the (RspCode,
 * Era) pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF mapping for <see cref="CommodityEraProfile"/>.
/// <para>Filtered-unique on the natural key (RspCode, Era) excluding
/// soft-deleted rows, plus a full unique on <c>PublicId</c>.</para></summary>
public class CommodityEraProfileConfiguration : BaseEntityConfiguration<CommodityEraProfile>
{
    public override void Configure(EntityTypeBuilder<CommodityEraProfile> builder)
    {
        base.Configure(builder);

        builder.ToTable("CommodityEraProfiles");

        builder.Property(p => p.RspCode)
            .IsRequired()
            .HasMaxLength(12);

        // Saved as the enum member's name in up to 20 characters, so renaming a member changes the
        // text that existing rows must match.
        builder.Property(p => p.Era)
            .HasConversion<string>()
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(p => p.PreferredCarTypeCode)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(p => p.LoadForm)
            .HasMaxLength(40);

        builder.HasIndex(p => p.RspCode)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_CommodityEraProfiles_RspCode");
        // No organization column is part of this key, so two live rows with the same RspCode and
        // Era collide anywhere in the table.
        builder.HasIndex(p => new { p.RspCode, p.Era })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_CommodityEraProfiles_Key");
        // Unfiltered, so PublicId stays unique even among soft-deleted rows.
        builder.HasIndex(p => p.PublicId)
            .IsUnique()
            .HasDatabaseName("IX_CommodityEraProfiles_PublicId");
    }
}
