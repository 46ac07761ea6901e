using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration EF Core pour <see cref="ShipmentLeg"/> (EPOCH 5).
/// </summary>
public class ShipmentLegConfiguration : BaseEntityConfiguration<ShipmentLeg>
{
    /// <summary>
    /// Mode and Status are plain strings here, not enum conversions, so any value up to 50
    /// characters is accepted.
    /// </summary>
    public override void Configure(EntityTypeBuilder<ShipmentLeg> builder)
    {
        base.Configure(builder);

        builder.ToTable("ShipmentLegs", "dbo");

        builder.Property(e => e.Mode)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(e => e.Status)
            .IsRequired()
            .HasMaxLength(50);

        // Precision (10,3) allows up to 9,999,999.999 km. Larger values do not fit the column.
        builder.Property(e => e.DistanceKm)
            .HasPrecision(10, 3);

        builder.Property(e => e.PostedRate)
            .HasPrecision(18, 6);

        // Pas de navigation dans le domain → relation FK déclarée uniquement
        // sur la clé scalaire (pattern cohérent avec ShipmentConfiguration).
        // Suppression restreinte : une organisation référencée par un leg
        // ne peut pas être supprimée.
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // Index unique — scoped au filtre soft-delete actif pour permettre
        // la réutilisation de PublicId après soft-delete.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Among active legs, each LegOrder appears only once per ledger. A soft-deleted leg frees
        // its position for a replacement.
        builder.HasIndex(e => new { e.ShipmentLedgerId, e.LegOrder })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_ShipmentLegs_Ledger_Order");

        // Legs without a carrier are left out, which keeps this index limited to assigned legs.
        builder.HasIndex(e => new { e.CarrierId, e.Status })
            .HasFilter("[DeletedAt] IS NULL AND [CarrierId] IS NOT NULL")
            .HasDatabaseName("IX_ShipmentLegs_Carrier_Status");

        // Covers active legs only, for lookups by departure node.
        builder.HasIndex(e => e.FromNodeId)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_ShipmentLegs_FromNode");
    }
}
