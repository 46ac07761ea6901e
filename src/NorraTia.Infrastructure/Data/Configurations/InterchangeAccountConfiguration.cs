/*
 * Maps InterchangeAccount to dbo.InterchangeAccounts, one row per pair of organizations with a
 * required net balance and establishment time. Every index here skips rows whose DeletedAt is set,
 * and the query filter hides those rows from ordinary LINQ queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class InterchangeAccountConfiguration : BaseEntityConfiguration<InterchangeAccount>
{
    public override void Configure(EntityTypeBuilder<InterchangeAccount> builder)
    {
        base.Configure(builder);

        builder.ToTable("InterchangeAccounts", "dbo");

        builder.Property(e => e.OrganizationAId).IsRequired();
        builder.Property(e => e.OrganizationBId).IsRequired();
        builder.Property(e => e.NetBalanceMicroCents).IsRequired();
        builder.Property(e => e.LastSettledAt);
        builder.Property(e => e.EstablishedAt).IsRequired();

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // Uniqueness holds only among rows with DeletedAt null, so a deleted account does not
        // block a new one for the same pair. The key is ordered, so A then B is a different key
        // from B then A.
        builder.HasIndex(e => new { e.OrganizationAId, e.OrganizationBId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UQ_InterchangeAccounts_Pair");
        builder.HasIndex(e => e.OrganizationAId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.OrganizationBId).HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
