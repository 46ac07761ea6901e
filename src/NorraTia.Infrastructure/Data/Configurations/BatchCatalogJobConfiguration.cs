/*
 * Maps the batch catalog job entity to the BatchCatalogJobs table, extending the base key,
 * PublicId and audit mapping. A job belongs to one organization and owns its items through a
 * cascading one-to-many link. Mode, status and the optional identification hint are stored as text
 * capped at 20 characters. Counters and cost default to zero, computed members get no columns, and
 * the prompt version plus prompt text snapshots sit on the job row. Every index except the unique
 * PublicId one skips soft-deleted rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class BatchCatalogJobConfiguration : BaseEntityConfiguration<BatchCatalogJob>
{
    public override void Configure(EntityTypeBuilder<BatchCatalogJob> builder)
    {
        base.Configure(builder);

        builder.ToTable("BatchCatalogJobs");

        // Tenant scoping
        builder.Property(j => j.OrganizationId)
            .IsRequired();

        // PublicId
        builder.Property(j => j.PublicId)
            .IsRequired()
            .HasMaxLength(26);

        // Basic fields
        builder.Property(j => j.Name)
            .HasMaxLength(200);

        // Stored by enum name, so reordering enum members leaves saved rows valid but renaming one
        // does not, and the longest name must fit in 20 characters.
        builder.Property(j => j.Mode)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(j => j.Status)
            .HasDefaultValue(Domain.Enums.BatchCatalogStatus.Created)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        // Item counts
        builder.Property(j => j.TotalItems)
            .HasDefaultValue(0)
            .IsRequired();

        builder.Property(j => j.ProcessedItems)
            .HasDefaultValue(0)
            .IsRequired();

        builder.Property(j => j.FailedItems)
            .HasDefaultValue(0)
            .IsRequired();

        // Ignore computed property
        builder.Ignore(j => j.PendingItems);

        // Timing
        builder.Property(j => j.StartedAt);
        
        builder.Property(j => j.CompletedAt);
        
        // Precision 10 with scale 4 allows values up to 999,999.9999.
        builder.Property(j => j.TotalCost)
            .HasDefaultValue(0m)
            .HasPrecision(10, 4)
            .IsRequired();

        // Document session
        builder.Property(j => j.SessionId)
            .HasMaxLength(50);

        // Optional hints
        builder.Property(j => j.IdentificationSystemHint)
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(j => j.CountryCodeHint)
            .HasMaxLength(10);

        builder.Property(j => j.ErrorMessage);

        // Prompt versioning fields
        builder.Property(j => j.PromptVersionId);
        
        builder.Property(j => j.PromptVersionNumber);
        
        builder.Property(j => j.SystemPromptSnapshot);
        
        builder.Property(j => j.UserPromptSnapshot);

        // Ignore computed properties
        builder.Ignore(j => j.IsComplete);
        // These ignored members have no columns, so they cannot be used in queries that EF Core
        // translates to SQL.
        builder.Ignore(j => j.IsActive);

        // Indexes
        builder.HasIndex(j => j.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(j => j.PublicId)
            .IsUnique();

        builder.HasIndex(j => new { j.Status, j.CreatedAt })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(j => new { j.Mode, j.Status })
            .HasFilter("[DeletedAt] IS NULL");

        // The filter drops jobs with no session as well as soft-deleted ones, so the index holds
        // only rows a session lookup can match.
        builder.HasIndex(j => j.SessionId)
            .HasFilter("[SessionId] IS NOT NULL AND [DeletedAt] IS NULL");

        builder.HasIndex(j => new { j.OrganizationId, j.CreatedAt })
            .HasFilter("[DeletedAt] IS NULL");

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(j => j.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a job row deletes its items too, while the organization link above uses
        // Restrict and blocks deleting an organization that still has jobs.
        builder.HasMany(j => j.Items)
            .WithOne(i => i.BatchCatalogJob)
            .HasForeignKey(i => i.BatchCatalogJobId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
