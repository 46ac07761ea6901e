/*
 * Maps restoration photos to the RestorationPhotos table after the base configuration. Each photo
 * ties one project to one stored document, and its type and phase are stored as enum names in
 * text. An index orders a project's photos by display order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.Domain.Enums.Maintenance;

namespace NorraTia.Infrastructure.Data.Configurations;

public class RestorationPhotoConfiguration : BaseEntityConfiguration<RestorationPhoto>
{
    public override void Configure(EntityTypeBuilder<RestorationPhoto> builder)
    {
        base.Configure(builder);

        builder.ToTable("RestorationPhotos");

        // Properties
        builder.Property(rp => rp.OrganizationId)
            .IsRequired();

        builder.Property(rp => rp.RestorationProjectId)
            .IsRequired();

        builder.Property(rp => rp.DocumentId)
            .IsRequired();

        // Stored as the member name, so renaming a PhotoType member leaves existing rows that no
        // longer match any value.
        builder.Property(rp => rp.PhotoType)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(rp => rp.Caption)
            .HasMaxLength(500);

        // EF leaves 0 out of the insert, so a photo with no set order gets 0 from the database and
        // sorts first in the project index below.
        builder.Property(rp => rp.DisplayOrder)
            .HasDefaultValue(0);

        builder.Property(rp => rp.Phase)
            .HasConversion<string>()
            .HasMaxLength(50);

        // Indexes
        builder.HasIndex(rp => new { rp.RestorationProjectId, rp.DisplayOrder })
            .HasDatabaseName("IX_RestorationPhotos_Project")
            .HasFilter("[DeletedAt] IS NULL");

        // Relationships
        builder.HasOne(rp => rp.RestorationProject)
            .WithMany(p => p.Photos)
            .HasForeignKey(rp => rp.RestorationProjectId)
            .OnDelete(DeleteBehavior.Restrict);

        // Restrict means a project or document cannot be deleted while a photo still refers to it.
        // WithMany() with no argument gives Document no photo collection.
        builder.HasOne(rp => rp.Document)
            .WithMany()
            .HasForeignKey(rp => rp.DocumentId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
