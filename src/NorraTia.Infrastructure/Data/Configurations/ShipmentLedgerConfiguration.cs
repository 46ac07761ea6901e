using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration de l'entité ShipmentLedger (registre canonique EPOCH 5 v2).
/// </summary>
public class ShipmentLedgerConfiguration : BaseEntityConfiguration<ShipmentLedger>
{
    /// <summary>
    /// The registry row for one shipment. Secondary indexes cover only rows that have not been
    /// soft-deleted.
    /// </summary>
    public override void Configure(EntityTypeBuilder<ShipmentLedger> builder)
    {
        base.Configure(builder);

        builder.ToTable("ShipmentLedger", "dbo");

        builder.Property(e => e.OriginatedAt)
            .IsRequired();

        builder.Property(e => e.OriginShipperId)
            .IsRequired();

        builder.Property(e => e.DestinationConsigneeId)
            .IsRequired();

        builder.Property(e => e.OriginalCommodity)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(e => e.HsCode)
            .HasMaxLength(10);

        // Three decimal places keep weight to the gram; for example, 1250.375 kg is stored
        // exactly.
        builder.Property(e => e.OriginalWeightKg)
            .IsRequired()
            .HasColumnType("decimal(18,3)");

        // Value as an integer number of micro-cents, so no rounding applies in storage.
        builder.Property(e => e.OriginalValueMicroCents)
            .IsRequired();

        // Stored by name within 30 characters, and the benchmark index sorts on this text.
        // Renaming a status breaks counts for existing rows.
        builder.Property(e => e.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(30);

        // Required: an empty list must still be written as a JSON value, not left null.
        builder.Property(e => e.ParticipatingOrganizationsJson)
            .IsRequired();

        builder.Property(e => e.ParticipatingLayoutsJson)
            .IsRequired();

        // The database default is 0. EF uses it when the property is left at the CLR default,
        // which is also 0.
        builder.Property(e => e.PlayerInvolvement)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(e => e.RetentionEffectiveDate);

        builder.Property(e => e.PrimaryMode)
            .HasMaxLength(50);

        // Index unique — public identifier.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Index composite — portail settlement benchmark : 
        // "combien de colis ont atteint Delivered ces X derniers mois ?"
        builder.HasIndex(e => new { e.Status, e.OriginatedAt })
            .HasFilter("[DeletedAt] IS NULL");

        // Index — traçabilité shipper + consignee : 
        // "tous les colis d'tel shipper" / "toutes réceptions d'tel consignee".
        builder.HasIndex(e => e.OriginShipperId)
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.DestinationConsigneeId)
            .HasFilter("[DeletedAt] IS NULL");

        // Index — scan de rétention : colis avec date d'effectivité non nulle,
        // par niveau d'implication du joueur.
        builder.HasIndex(e => new { e.RetentionEffectiveDate, e.PlayerInvolvement })
            .HasFilter("[DeletedAt] IS NULL AND [RetentionEffectiveDate] IS NOT NULL");

        // Queries skip soft-deleted ledger rows unless the filter is bypassed explicitly.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
