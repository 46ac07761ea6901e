/*
 * Maps creator platform links to the CreatorPlatformLinks table, bounding text fields and leaving
 * crawled metadata unbounded. Soft-deleted rows are hidden from queries and from its indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for <see cref="CreatorPlatformLink"/>.
/// </summary>
public class CreatorPlatformLinkConfiguration : IEntityTypeConfiguration<CreatorPlatformLink>
{
    public void Configure(EntityTypeBuilder<CreatorPlatformLink> builder)
    {
        builder.ToTable("CreatorPlatformLinks");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.PlatformUrl)
            .IsRequired()
            .HasMaxLength(500);

        builder.Property(e => e.Handle)
            .HasMaxLength(100);

        builder.Property(e => e.PostFrequency)
            .HasMaxLength(50);

        builder.Property(e => e.CrawledMetadata)
            .HasColumnType("nvarchar(max)");

        builder.HasIndex(e => e.CreatorAccountId)
            .HasFilter("[DeletedAt] IS NULL");

        // Equality on IsVerified comes first, so a query for one verification state can range-scan
        // by LastCrawledAt, for instance to find the longest-uncrawled unverified links.
        builder.HasIndex(e => new { e.IsVerified, e.LastCrawledAt })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);

        builder.Ignore(e => e.DomainEvents);
    }
}
