/*
 * Maps restoration projects to the RestorationProjects table after the base configuration. It
 * covers required fields, enums stored as text, money columns that default to zero, and restricted
 * links to organization and equipment. Three indexes leave out soft-deleted rows. One of them also
 * limits its rows to projects whose Status text is Planning, Assessment or InProgress, so it
 * serves lookups of the organization's active projects.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.Domain.Enums.Maintenance;

namespace NorraTia.Infrastructure.Data.Configurations;

public class RestorationProjectConfiguration : BaseEntityConfiguration<RestorationProject>
{
    public override void Configure(EntityTypeBuilder<RestorationProject> builder)
    {
        base.Configure(builder);

        builder.ToTable("RestorationProjects");

        // Properties
        builder.Property(rp => rp.OrganizationId)
            .IsRequired();

        builder.Property(rp => rp.EquipmentId)
            .IsRequired();

        builder.Property(rp => rp.ProjectName)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(rp => rp.Description)
            .IsRequired()
            .HasMaxLength(4000);

        // The active-projects index filter compares this text with 'Planning', 'Assessment' and
        // 'InProgress'. Renaming any of those members would leave matching projects out of that
        // index.
        builder.Property(rp => rp.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(rp => rp.CurrentPhase)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(rp => rp.StartDate)
            .IsRequired();

        // No options are set here or on the next property, so nullability comes from each
        // property's type.
        builder.Property(rp => rp.EstimatedCompletionDate);

        builder.Property(rp => rp.ActualCompletionDate);

        // Precision 12 with scale 2 allows values up to 9999999999.99. A cost of 0 is left out of
        // the insert and filled by the database default, which is also 0, so the stored result is
        // the same. The same applies to the next three money columns.
        builder.Property(rp => rp.EstimatedCost)
            .HasPrecision(12, 2)
            .HasDefaultValue(0m);

        builder.Property(rp => rp.ActualCost)
            .HasPrecision(12, 2)
            .HasDefaultValue(0m);

        builder.Property(rp => rp.DonationsReceived)
            .HasPrecision(12, 2)
            .HasDefaultValue(0m);

        builder.Property(rp => rp.GrantsReceived)
            .HasPrecision(12, 2)
            .HasDefaultValue(0m);

        builder.Property(rp => rp.ProjectManagerId)
            .IsRequired();

        // No length limit is set, so the column takes the provider's default size for the
        // property's type. The same applies to the two properties below.
        builder.Property(rp => rp.ScopeOfWork)
            .IsRequired();

        builder.Property(rp => rp.ProgressNotes);

        builder.Property(rp => rp.MilestonesJson);

        // Indexes
        builder.HasIndex(rp => new { rp.OrganizationId, rp.Status })
            .HasDatabaseName("IX_RestorationProjects_Org_Status")
            .HasFilter("[DeletedAt] IS NULL");

        // Serves lookups of projects by equipment, and leaves out soft-deleted rows.
        builder.HasIndex(rp => rp.EquipmentId)
            .HasDatabaseName("IX_RestorationProjects_Equipment")
            .HasFilter("[DeletedAt] IS NULL");

        // Filtered index for active projects
        builder.HasIndex(rp => rp.OrganizationId)
            .HasDatabaseName("IX_RestorationProjects_Active")
            .HasFilter("[DeletedAt] IS NULL AND [Status] IN ('Planning', 'Assessment', 'InProgress')");

        // Relationships
        builder.HasOne(rp => rp.Organization)
            .WithMany()
            .HasForeignKey(rp => rp.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // With Restrict on both links, deleting an organization or a piece of equipment fails
        // while a project still references it. Setting DeletedAt on the parent does not trigger
        // this check.
        builder.HasOne(rp => rp.Equipment)
            .WithMany()
            .HasForeignKey(rp => rp.EquipmentId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
