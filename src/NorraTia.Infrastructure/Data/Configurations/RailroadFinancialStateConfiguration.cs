/*
 * Maps per-quarter financial snapshots of a railroad to dbo.RailroadFinancialState:
 * income-statement and balance-sheet amounts, an optional operating ratio, open and close times,
 * and a status. After the base configuration, every MicroCents column is marked required and Era
 * and Status are stored as text. Four indexes, all filtered on DeletedAt, include a unique one
 * that keeps one live snapshot per organization, railroad and quarter. A global query filter hides
 * soft-deleted rows from ordinary queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration for the RailroadFinancialState entity.
/// </summary>
public class RailroadFinancialStateConfiguration : BaseEntityConfiguration<RailroadFinancialState>
{
    public override void Configure(EntityTypeBuilder<RailroadFinancialState> builder)
    {
        base.Configure(builder);

        builder.ToTable("RailroadFinancialState", "dbo");

        // === Properties ===

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.RailroadId)
            .IsRequired();

        builder.Property(e => e.FiscalQuarter)
            .IsRequired()
            .HasMaxLength(7);

        // Stored as text of at most 32 characters rather than a numeric code.
        builder.Property(e => e.Era)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(e => e.RevenueMicroCents)
            .IsRequired();

        builder.Property(e => e.OperatingExpenseMicroCents)
            .IsRequired();

        builder.Property(e => e.MaintenanceExpenseMicroCents)
            .IsRequired();

        builder.Property(e => e.DepreciationMicroCents)
            .IsRequired();

        builder.Property(e => e.InterestExpenseMicroCents)
            .IsRequired();

        builder.Property(e => e.TaxExpenseMicroCents)
            .IsRequired();

        builder.Property(e => e.NetIncomeMicroCents)
            .IsRequired();

        builder.Property(e => e.CashEquivalentsMicroCents)
            .IsRequired();

        builder.Property(e => e.AccountsReceivableMicroCents)
            .IsRequired();

        builder.Property(e => e.EquipmentValueMicroCents)
            .IsRequired();

        builder.Property(e => e.AccountsPayableMicroCents)
            .IsRequired();

        builder.Property(e => e.DebtMicroCents)
            .IsRequired();

        builder.Property(e => e.EquityMicroCents)
            .IsRequired();

        // Has no IsRequired here, so whether the column accepts null follows the property's own
        // type. ClosedAt below works the same way.
        builder.Property(e => e.OperatingRatioBasisPoints);

        builder.Property(e => e.OpenedAt)
            .IsRequired();

        builder.Property(e => e.ClosedAt);

        builder.Property(e => e.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        // === Indexes ===

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Named UQ_FinState_Quarter and filtered on DeletedAt, so a soft-deleted snapshot does not
        // block a new one for the same quarter.
        builder.HasIndex(e => new { e.OrganizationId, e.RailroadId, e.FiscalQuarter })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UQ_FinState_Quarter");

        // Non-unique index that covers filtering by organization and quarter across railroads.
        builder.HasIndex(e => new { e.OrganizationId, e.FiscalQuarter })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.Status)
            .HasFilter("[DeletedAt] IS NULL");

        // === Query filter ===

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
