/*
 * Maps the VolunteerMaintenanceAssignment entity onto the VolunteerMaintenanceAssignments table
 * with EF Core's fluent API, on top of the shared base entity configuration. It sets required
 * columns and lengths, stores HoursWorked as a decimal with two fractional digits (at most
 * 999.99), and keeps Status as text. It adds three indexes that skip soft-deleted rows and links
 * each assignment to one maintenance record and one membership.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Maintenance;

namespace NorraTia.Infrastructure.Data.Configurations;

public class VolunteerMaintenanceAssignmentConfiguration : BaseEntityConfiguration<VolunteerMaintenanceAssignment>
{
    public override void Configure(EntityTypeBuilder<VolunteerMaintenanceAssignment> builder)
    {
        // Runs the shared base mapping first. The index filters below name a DeletedAt column that
        // this method never maps itself.
        base.Configure(builder);

        builder.ToTable("VolunteerMaintenanceAssignments");

        // ─── Required properties ───────────────────────────────────────────
        builder.Property(va => va.OrganizationId).IsRequired();
        builder.Property(va => va.MaintenanceRecordId).IsRequired();
        builder.Property(va => va.MembershipId).IsRequired();
        builder.Property(va => va.Role).IsRequired().HasMaxLength(100);
        builder.Property(va => va.AssignedDate).IsRequired();

        // ─── Optional properties ───────────────────────────────────────────
        builder.Property(va => va.HoursWorked).HasPrecision(5, 2);
        builder.Property(va => va.Notes).HasMaxLength(1000);

        // ─── Enum → string ────────────────────────────────────────────────
        builder.Property(va => va.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        // ─── Indexes (filter out soft-deleted rows) ────────────────────────
        builder.HasIndex(va => va.MaintenanceRecordId)
            .HasDatabaseName("IX_VolunteerMaintAssign_Record")
            .HasFilter("[DeletedAt] IS NULL");

        // MembershipId leads, so this index serves lookups by membership alone as well as by
        // membership plus status.
        builder.HasIndex(va => new { va.MembershipId, va.Status })
            .HasDatabaseName("IX_VolunteerMaintAssign_Membership")
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(va => va.OrganizationId)
            .HasDatabaseName("IX_VolunteerMaintAssign_Org")
            .HasFilter("[DeletedAt] IS NULL");

        // ─── Relationships ────────────────────────────────────────────────
        builder.HasOne(va => va.MaintenanceRecord)
            .WithMany()
            .HasForeignKey(va => va.MaintenanceRecordId)
            .OnDelete(DeleteBehavior.Restrict);

        // Restrict makes deleting a membership or maintenance record fail while assignment rows
        // still point at it.
        builder.HasOne(va => va.Membership)
            .WithMany()
            .HasForeignKey(va => va.MembershipId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
