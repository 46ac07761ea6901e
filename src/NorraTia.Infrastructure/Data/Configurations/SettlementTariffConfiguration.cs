/*
 * Maps settlement tariff rows to the dbo.SettlementTariffs table: required text, numeric and
 * enum-to-string columns, then filtered indexes that keep each PublicId and each tariff lookup key
 * unique among rows whose DeletedAt is null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration de l'entité SettlementTariff.
/// Grille tarifaire pour settlement automatisé (VWM + événements ShipmentEvent).
/// </summary>
public class SettlementTariffConfiguration : BaseEntityConfiguration<SettlementTariff>
{
    public override void Configure(EntityTypeBuilder<SettlementTariff> builder)
    {
        // The base configuration runs first, so any property set again below takes the later
        // setting.
        base.Configure(builder);

        builder.ToTable("SettlementTariffs", "dbo");

        builder.Property(e => e.Era)
            .IsRequired()
            .HasMaxLength(32);

        // Stored as text rather than a number and capped at 20 characters; RateUnit and Mode below
        // follow the same rule.
        builder.Property(e => e.Category)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(e => e.RateUnit)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(e => e.Mode)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        // Allows 12 digits before the decimal point and 6 after.
        builder.Property(e => e.RatePerUnit)
            .HasPrecision(18, 6);

        builder.Property(e => e.FlatFeeMicroCents);

        builder.Property(e => e.IsActive)
            .IsRequired();

        builder.Property(e => e.CarType)
            .HasMaxLength(50);

        builder.Property(e => e.EffectiveFromYear)
            .IsRequired();

        builder.Property(e => e.EffectiveToYear);

        builder.Property(e => e.NominalCurrencyYear)
            .IsRequired();

        // Nullable here, and SQL Server treats two nulls as equal in the unique lookup index
        // below, so only one active tariff per era, category, car type and mode can have no
        // organization (likewise for a null CarType).
        builder.Property(e => e.OrganizationId);

        // Filtered to rows with DeletedAt null, so a soft-deleted row does not block reuse of its
        // PublicId.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Lookup primaire : une seule ligne pour 
        // (era, category, carType, mode, organizationId).
        builder.HasIndex(e => new
            {
                e.Era,
                e.Category,
                e.CarType,
                e.Mode,
                e.OrganizationId
            })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Index utilitaire pour lookups rapides par catégorie + era.
        builder.HasIndex(e => new { e.Category, e.Era })
            .HasFilter("[DeletedAt] IS NULL");
    }
}
