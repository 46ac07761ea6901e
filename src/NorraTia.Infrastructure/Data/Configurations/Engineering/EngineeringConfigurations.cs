/*
 * Configures two engineering entities for Entity Framework Core on top of the shared base setup.
 * The first holds per-era threshold bands that may be global or tied to an organization, and the
 * second holds MowAssetInventory stock records that may sit on a layout edge. Both store enums as
 * text and index only rows whose DeletedAt is null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations.Engineering;

public class EngineeringThresholdByEraConfiguration : BaseEntityConfiguration<EngineeringThresholdByEra>
{
    public override void Configure(EntityTypeBuilder<EngineeringThresholdByEra> builder)
    {
        base.Configure(builder);

        builder.ToTable("EngineeringThresholdByEra", "dbo");

        // A null OrganizationId marks a threshold row that belongs to no organization, and the
        // optional foreign key below lets such rows exist.
        builder.Property(e => e.OrganizationId).IsRequired(false);
        builder.Property(e => e.Era).IsRequired().HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.BandKind).IsRequired().HasConversion<string>().HasMaxLength(30);
        // Precision 7 with scale 2 allows values up to 99999.99 in each of these band and weight
        // columns.
        builder.Property(e => e.GreenMax).HasPrecision(7, 2);
        builder.Property(e => e.AmberMax).HasPrecision(7, 2);
        builder.Property(e => e.TargetValue).HasPrecision(7, 2);
        builder.Property(e => e.GeometryWeight).HasPrecision(7, 2);
        builder.Property(e => e.TieDefectWeight).HasPrecision(7, 2);
        builder.Property(e => e.FraClassPenalty).HasPrecision(7, 2);
        builder.Property(e => e.Notes).HasMaxLength(500);

        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // SQL Server treats nulls as equal in a unique index, and this filter does not exclude a
        // null OrganizationId. As a result, only one organization-free row per Era and BandKind
        // can be live, while each organization may add its own.
        builder
            .HasIndex(e => new { e.Era, e.BandKind, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.BandKind, e.Era }).HasFilter("[DeletedAt] IS NULL");
    }
}

public class MowAssetInventoryConfiguration : BaseEntityConfiguration<MowAssetInventory>
{
    public override void Configure(EntityTypeBuilder<MowAssetInventory> builder)
    {
        base.Configure(builder);

        builder.ToTable("MowAssetInventories", "dbo");

        builder.Property(e => e.AssetKind).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.LocationName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Unit).IsRequired().HasMaxLength(40);
        builder.Property(e => e.QtyOnHand).HasPrecision(18, 2);
        builder.Property(e => e.ReorderLevel).HasPrecision(18, 2);

        // EdgeId is optional, so an inventory row need not sit on a graph edge, and deleting an
        // edge that rows still reference fails instead of cascading.
        builder.HasOne<LayoutGraphEdge>(e => e.Edge)
            .WithMany()
            .HasForeignKey(e => e.EdgeId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // Computed property — never persisted.
        builder.Ignore(e => e.IsBelowReorder);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.AssetKind })
            .HasFilter("[DeletedAt] IS NULL");
    }
}
