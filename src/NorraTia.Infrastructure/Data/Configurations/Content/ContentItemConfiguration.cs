/*
 * Maps ContentItem to dbo.ContentItems on top of the shared base mapping: enums are stored as
 * text, the organization column may be null, and every index and the query filter cover only rows
 * whose DeletedAt is null.
 */
using NorraTia.Domain.Entities.Content;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.Content;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorraTia.Infrastructure.Data.Configurations.Content;

public sealed class ContentItemConfiguration : BaseEntityConfiguration<ContentItem>
{
    public override void Configure(EntityTypeBuilder<ContentItem> builder)
    {
        base.Configure(builder);

        builder.ToTable("ContentItems", "dbo");

        // OrganizationIdOrNull fills the OrganizationId column; the OrganizationId property is not
        // mapped.
        builder.Property(e => e.OrganizationIdOrNull).HasColumnName("OrganizationId");
        builder.Ignore(e => e.OrganizationId);

        builder.Property(e => e.ContentBundleId).IsRequired();
        builder.Property(e => e.ContentId).IsRequired();
        // ContentType, AuthorshipMode and PrimaryEra are saved as enum name strings of at most 32
        // characters; PrimaryEra alone is not required.
        builder.Property(e => e.ContentType).IsRequired().HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.Slug).IsRequired().HasMaxLength(128);
        builder.Property(e => e.Title).IsRequired().HasMaxLength(512);
        builder.Property(e => e.Version).IsRequired();
        builder.Property(e => e.AuthorshipMode).IsRequired().HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.PrimaryEra).HasConversion<string>().HasMaxLength(32);
        // Required, but no maximum length is set here.
        builder.Property(e => e.EnvelopeJson).IsRequired();
        builder.Property(e => e.ContentHash).HasMaxLength(64);

        // Only PublicId is unique; ContentId, Slug and ContentType are indexed for lookup and may
        // repeat.
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.ContentId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.Slug).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.ContentType).HasFilter("[DeletedAt] IS NULL");
        // Composite index for filtering by content type together with organization; rows with a
        // null organization are included.
        builder.HasIndex(e => new { e.ContentType, e.OrganizationIdOrNull }).HasFilter("[DeletedAt] IS NULL");

        // Queries through the context skip soft-deleted items unless query filters are ignored.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
