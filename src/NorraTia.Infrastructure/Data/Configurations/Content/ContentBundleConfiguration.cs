/*
 * Maps ContentBundle to dbo.ContentBundles on top of the shared base mapping, treating rows with a
 * DeletedAt value as soft-deleted through a query filter and filtered indexes.
 */
using NorraTia.Domain.Entities.Content;
using NorraTia.Domain.Enums.Content;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorraTia.Infrastructure.Data.Configurations.Content;

public sealed class ContentBundleConfiguration : BaseEntityConfiguration<ContentBundle>
{
    public override void Configure(EntityTypeBuilder<ContentBundle> builder)
    {
        base.Configure(builder);

        builder.ToTable("ContentBundles", "dbo");

        // The nullable OrganizationIdOrNull is what is stored in the OrganizationId column; the
        // OrganizationId property is not mapped.
        builder.Property(e => e.OrganizationIdOrNull).HasColumnName("OrganizationId");
        builder.Ignore(e => e.OrganizationId);

        builder.Property(e => e.FileName).IsRequired().HasMaxLength(260);
        builder.Property(e => e.BlobPath).HasMaxLength(1024);
        builder.Property(e => e.ContentHash).HasMaxLength(64);
        builder.Property(e => e.Publisher).IsRequired().HasMaxLength(255);
        // Status is saved as its enum name text, up to 32 characters.
        builder.Property(e => e.Status).IsRequired().HasConversion<string>().HasMaxLength(32);

        // PublicId must be unique only among rows whose DeletedAt is null, so a soft-deleted
        // bundle does not block a new row with the same PublicId.
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.OrganizationIdOrNull).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.Status).HasFilter("[DeletedAt] IS NULL");

        // Removing a bundle row cascades to its ContentItems through ContentBundleId.
        builder.HasMany(e => e.Items)
            .WithOne(i => i.Bundle)
            .HasForeignKey(i => i.ContentBundleId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
