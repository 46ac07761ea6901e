/*
 * Maps IssSettlementLedgerSignature rows. Each row is a signature by one organization's key over a
 * settlement batch, tagged with a role, an algorithm and a ledger schema version.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class IssSettlementLedgerSignatureConfiguration : BaseEntityConfiguration<IssSettlementLedgerSignature>
{
    public override void Configure(EntityTypeBuilder<IssSettlementLedgerSignature> builder)
    {
        base.Configure(builder);

        builder.ToTable("IssSettlementLedgerSignatures", "dbo");

        builder.Property(e => e.IssSettlementBatchId).IsRequired();
        builder.Property(e => e.Role).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.SignerOrganizationId).IsRequired();
        builder.Property(e => e.SignerKeyId).IsRequired().HasMaxLength(128);
        builder.Property(e => e.SignatureAlgorithm).IsRequired().HasMaxLength(20);
        builder.Property(e => e.LedgerSchemaVersion).IsRequired();
        // varbinary(512) caps a signature at 512 bytes, and a longer value fails on save.
        builder.Property(e => e.Signature).IsRequired().HasColumnType("varbinary(512)");
        builder.Property(e => e.SignedAtUtc).IsRequired();

        // Allows one non-deleted signature per role for each batch.
        builder.HasIndex(e => new { e.IssSettlementBatchId, e.Role })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.IssSettlementBatchId).HasFilter("[DeletedAt] IS NULL");

        // Neither side has a navigation property. Restrict means the database rejects deleting a
        // batch while signature rows still reference it.
        builder.HasOne<IssSettlementBatch>()
            .WithMany()
            .HasForeignKey(e => e.IssSettlementBatchId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
