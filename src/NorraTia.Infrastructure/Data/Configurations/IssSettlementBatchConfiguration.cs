/*
 * Maps IssSettlementBatch, a per-organization total for one counterparty over a start-to-end
 * period. The row also holds ledger columns that chain entries by sequence number and by previous
 * and entry hashes. Status is stored as text, HasLedgerEntry stays out of the table, and most
 * indexes skip rows with DeletedAt set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class IssSettlementBatchConfiguration : BaseEntityConfiguration<IssSettlementBatch>
{
    public override void Configure(EntityTypeBuilder<IssSettlementBatch> builder)
    {
        base.Configure(builder);

        builder.ToTable("IssSettlementBatches", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.CounterpartyEdiTradingPartnerId);
        builder.Property(e => e.CounterpartyOrganizationId);
        builder.Property(e => e.BatchPeriodStart).IsRequired();
        builder.Property(e => e.BatchPeriodEnd).IsRequired();
        builder.Property(e => e.BatchStatus).IsRequired()
            .HasConversion<string>().HasMaxLength(15);
        builder.Property(e => e.BatchTotalMicroCents).IsRequired();
        builder.Property(e => e.ClearingHouseReference).HasMaxLength(50);
        builder.Property(e => e.SubmittedAt);
        builder.Property(e => e.ClearedAt);
        builder.Property(e => e.SettledAt);

        builder.Property(e => e.LedgerSequence);
        // binary(32) is fixed length, so SQL Server pads any shorter stored value with zero bytes
        // up to 32.
        builder.Property(e => e.PreviousHash).HasColumnType("binary(32)");
        builder.Property(e => e.EntryHash).HasColumnType("binary(32)");
        builder.Property(e => e.LedgerSchemaVersion);
        builder.Property(e => e.CurrencyCode).HasMaxLength(8);
        builder.Property(e => e.LedgerSignedAtUtc);
        builder.Property(e => e.LedgerVerifiedAtUtc);

        builder.Ignore(e => e.HasLedgerEntry);

        // Null sequences are exempt, so batches without a ledger entry never collide. The filter
        // ignores DeletedAt, so a deleted batch keeps its sequence number reserved.
        builder.HasIndex(e => e.LedgerSequence).IsUnique()
            .HasFilter("[LedgerSequence] IS NOT NULL");
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OrganizationId, e.CounterpartyEdiTradingPartnerId, e.BatchPeriodStart, e.BatchPeriodEnd })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OrganizationId, e.BatchStatus }).HasFilter("[DeletedAt] IS NULL");
        // Leaving out rows with no CounterpartyOrganizationId means batches without a counterparty
        // organization never clash on this key.
        builder.HasIndex(e => new { e.OrganizationId, e.CounterpartyOrganizationId, e.BatchPeriodStart, e.BatchPeriodEnd })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [CounterpartyOrganizationId] IS NOT NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
