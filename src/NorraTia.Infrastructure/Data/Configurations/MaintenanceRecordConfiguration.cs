/*
 * Maps the MaintenanceRecord entity to the MaintenanceRecords table through Entity Framework
 * Core's fluent API. It applies the shared base configuration, then sets required columns, text
 * lengths, decimal precision and enum-to-text storage. It adds filtered indexes that skip rows
 * where DeletedAt is set. It links each record to its inventory item and organization, and
 * optionally to a restoration project, without cascading deletes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations;

public class MaintenanceRecordConfiguration : BaseEntityConfiguration<MaintenanceRecord>
{
    public override void Configure(EntityTypeBuilder<MaintenanceRecord> builder)
    {
        // The base runs before the mappings below, so any later setting here for the same property
        // replaces what the base set.
        base.Configure(builder);

        builder.ToTable("MaintenanceRecords");

        builder.Property(mr => mr.OrganizationId).IsRequired();

        builder.Property(mr => mr.InventoryItemId).IsRequired();

        // The enum is stored as its member name in a column of up to 50 characters. Renaming a
        // member changes the stored text for new rows, and existing rows keep the old name.
        builder.Property(mr => mr.MaintenanceType)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(mr => mr.Description)
            .IsRequired()
            .HasMaxLength(1000);

        // Status is stored as text, so the SQL filters on the ScheduledDate and CompletedDate
        // indexes compare against member names like 'Scheduled' and 'Completed'. Those literals
        // must stay in step with the enum.
        builder.Property(mr => mr.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(mr => mr.ScheduledDate);

        builder.Property(mr => mr.CompletedDate);

        builder.Property(mr => mr.NextDueDate);

        // With precision 10 and scale 2 the largest storable amount is 99,999,999.99. Larger
        // values fail at the database.
        builder.Property(mr => mr.EstimatedCost)
            .HasPrecision(10, 2);

        builder.Property(mr => mr.ActualCost)
            .HasPrecision(10, 2);

        builder.Property(mr => mr.TechnicianNotes)
            .HasMaxLength(2000);

        builder.Property(mr => mr.PartsUsed);

        builder.Property(mr => mr.PerformedBy);

        builder.Property(mr => mr.TimeSpentMinutes);

        builder.Property(mr => mr.OperatingHours)
            .HasPrecision(10, 2);

        builder.Property(mr => mr.FraInspectionType)
            .HasMaxLength(100);

        // The database default equals the bool CLR default, so an unset value and an explicit
        // false both store false.
        builder.Property(mr => mr.CertificationRequired)
            .HasDefaultValue(false);

        builder.Property(mr => mr.CertifiedById);

        builder.Property(mr => mr.RequiredCertificationCode)
            .HasMaxLength(50);

        builder.Property(mr => mr.InspectionCycleMonths);

        builder.Property(mr => mr.RestorationProjectId);

        builder.Property(mr => mr.WarrantyExpiresAt);

        builder.Property(mr => mr.WarrantyProvider)
            .HasMaxLength(200);

        builder.Property(mr => mr.VolunteerAssignmentId);

        // Each filter leaves out rows whose DeletedAt is set, so these indexes cover only live
        // rows. The bracketed identifiers are SQL Server syntax.
        builder.HasIndex(mr => mr.OrganizationId)
            .HasDatabaseName("IX_MaintenanceRecords_OrganizationId_Active")
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(mr => mr.InventoryItemId)
            .HasDatabaseName("IX_MaintenanceRecords_InventoryItemId_Active")
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(mr => new { mr.Status, mr.OrganizationId })
            .HasDatabaseName("IX_MaintenanceRecords_Status_Active")
            .HasFilter("[DeletedAt] IS NULL");

        // This index only holds rows in the Scheduled or InProgress state, which keeps it small as
        // records move to other states.
        builder.HasIndex(mr => new { mr.ScheduledDate, mr.OrganizationId })
            .HasDatabaseName("IX_MaintenanceRecords_ScheduledDate")
            .HasFilter("[DeletedAt] IS NULL AND [Status] IN ('Scheduled', 'InProgress')");

        builder.HasIndex(mr => new { mr.NextDueDate, mr.OrganizationId })
            .HasDatabaseName("IX_MaintenanceRecords_NextDueDate")
            .HasFilter("[DeletedAt] IS NULL AND [NextDueDate] IS NOT NULL");

        builder.HasIndex(mr => new { mr.CompletedDate, mr.OrganizationId })
            .HasDatabaseName("IX_MaintenanceRecords_CompletedDate")
            .HasFilter("[DeletedAt] IS NULL AND [Status] = 'Completed'");

        builder.HasIndex(mr => new { mr.MaintenanceType, mr.OrganizationId })
            .HasDatabaseName("IX_MaintenanceRecords_MaintenanceType")
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(mr => new { mr.FraInspectionType, mr.OrganizationId })
            .HasDatabaseName("IX_MaintenanceRecords_FraInspectionType")
            .HasFilter("[DeletedAt] IS NULL AND [FraInspectionType] IS NOT NULL");

        // Only rows with CertificationRequired equal to 1 (true) enter this index.
        builder.HasIndex(mr => new { mr.CertificationRequired, mr.OrganizationId })
            .HasDatabaseName("IX_MaintenanceRecords_CertificationRequired")
            .HasFilter("[DeletedAt] IS NULL AND [CertificationRequired] = 1");

        builder.HasIndex(mr => mr.RestorationProjectId)
            .HasDatabaseName("IX_MaintenanceRecords_RestorationProjectId")
            .HasFilter("[DeletedAt] IS NULL AND [RestorationProjectId] IS NOT NULL");

        builder.HasIndex(mr => new { mr.WarrantyExpiresAt, mr.OrganizationId })
            .HasDatabaseName("IX_MaintenanceRecords_WarrantyExpiresAt")
            .HasFilter("[DeletedAt] IS NULL AND [WarrantyExpiresAt] IS NOT NULL");

        // Restrict blocks deleting an inventory item while maintenance records still point to it,
        // instead of removing those records too.
        builder.HasOne(mr => mr.InventoryItem)
            .WithMany(rs => rs.MaintenanceRecords)
            .HasForeignKey(mr => mr.InventoryItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // WithMany() with no argument leaves Organization without a collection of its maintenance
        // records.
        builder.HasOne(mr => mr.Organization)
            .WithMany()
            .HasForeignKey(mr => mr.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Records with no restoration project carry no key here, and a project that still has
        // records cannot be deleted.
        builder.HasOne(mr => mr.RestorationProject)
            .WithMany(rp => rp.MaintenanceRecords)
            .HasForeignKey(mr => mr.RestorationProjectId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
