/*
 * Maps the batch catalog item entity to the BatchCatalogItems table through EF Core, on top of the
 * shared key, PublicId and audit setup from the base configuration. Each item belongs to one
 * organization and one job, and may later point to a photo and a draft asset. Status is stored as
 * text with a Pending default. Most indexes are filtered to rows whose DeletedAt is null, so
 * soft-deleted items drop out of them, and the nullable photo and draft links are indexed only
 * when set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class BatchCatalogItemConfiguration : BaseEntityConfiguration<BatchCatalogItem>
{
    public override void Configure(EntityTypeBuilder<BatchCatalogItem> builder)
    {
        // Must run first: it sets the key, audit columns and ignored members that the lines below
        // build on or restate.
        base.Configure(builder);

        builder.ToTable("BatchCatalogItems");

        // PublicId
        builder.Property(i => i.PublicId)
            .IsRequired()
            .HasMaxLength(26);

        // Tenant scoping
        builder.Property(i => i.OrganizationId)
            .IsRequired();

        // Parent job
        builder.Property(i => i.BatchCatalogJobId)
            .IsRequired();

        // Photo reference (null until photo is created)
        builder.Property(i => i.PhotoId);

        // Status enum to string
        builder.Property(i => i.Status)
            .HasDefaultValue(Domain.Enums.BatchCatalogItemStatus.Pending)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        // Sequence number within job
        builder.Property(i => i.SequenceNumber)
            .IsRequired();

        // File info
        builder.Property(i => i.OriginalFileName)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(i => i.FileSizeBytes)
            .HasDefaultValue(0L)
            .IsRequired();

        // AI detection fields
        builder.Property(i => i.AiConfidence)
            .HasPrecision(5, 4);

        builder.Property(i => i.DetectedManufacturer)
            .HasMaxLength(200);

        builder.Property(i => i.DetectedModelNumber)
            .HasMaxLength(100);

        builder.Property(i => i.DetectedRoadName)
            .HasMaxLength(200);

        builder.Property(i => i.DetectedRoadNumber)
            .HasMaxLength(50);

        builder.Property(i => i.DetectedType)
            .HasMaxLength(50);

        builder.Property(i => i.DetectedScale)
            .HasMaxLength(20);

        // Draft tracking
        builder.Property(i => i.DraftAssetId);

        // Processing status
        builder.Property(i => i.UploadedAt);
        
        builder.Property(i => i.AnalysisStartedAt);
        
        builder.Property(i => i.AnalysisCompletedAt);
        
        builder.Property(i => i.ErrorMessage);
        
        builder.Property(i => i.RetryCount)
            .HasDefaultValue(0)
            .IsRequired();

        // Video frame properties
        builder.Property(i => i.FrameNumber);
        
        // Precision 10 with scale 3 keeps timestamps to the millisecond, up to 9,999,999.999
        // seconds.
        builder.Property(i => i.VideoTimestampSeconds)
            .HasPrecision(10, 3);

        // Indexes
        builder.HasIndex(i => i.PublicId)
            .IsUnique();

        // Job + sequence index, limited to rows that are not soft-deleted
        builder.HasIndex(i => new { i.BatchCatalogJobId, i.SequenceNumber })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(i => i.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");

        // Status leads this key, so a lookup by status alone, or by status within one job, can
        // seek on it.
        builder.HasIndex(i => new { i.Status, i.BatchCatalogJobId })
            .HasFilter("[DeletedAt] IS NULL");

        // The filter skips soft-deleted rows and also leaves out items that have no photo yet,
        // keeping the index small.
        builder.HasIndex(i => i.PhotoId)
            .HasFilter("[PhotoId] IS NOT NULL AND [DeletedAt] IS NULL");

        builder.HasIndex(i => i.DraftAssetId)
            .HasFilter("[DraftAssetId] IS NOT NULL AND [DeletedAt] IS NULL");

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(i => i.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a job removes its items in the database; BatchCatalogJobConfiguration declares
        // this same link from the job side, so both must agree on the key and the delete behavior.
        builder.HasOne(i => i.BatchCatalogJob)
            .WithMany(j => j.Items)
            .HasForeignKey(i => i.BatchCatalogJobId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a photo keeps the item and clears its PhotoId; the draft asset link below
        // behaves the same way.
        builder.HasOne(i => i.Photo)
            .WithMany()
            .HasForeignKey(i => i.PhotoId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(i => i.DraftAsset)
            .WithMany()
            .HasForeignKey(i => i.DraftAssetId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
