using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Maintenance;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for InspectionSchedule.
/// Schema:
/// - Composite index (OrganizationId, IsActive) for org-scoped active-schedule listing
/// - Single-column EquipmentId index for equipment-history queries
/// - Filtered NextDueDate index (WHERE IsActive = 1) for the due-soon dashboard
/// </summary>
public class InspectionScheduleConfiguration : BaseEntityConfiguration<InspectionSchedule>
{
    /// <summary>
    /// No schema is given, so the table goes to the model's default schema rather than dbo as the
    /// others do.
    /// </summary>
    public override void Configure(EntityTypeBuilder<InspectionSchedule> builder)
    {
        base.Configure(builder);

        builder.ToTable("InspectionSchedules");

        builder.Property(s => s.OrganizationId).IsRequired();
        builder.Property(s => s.EquipmentId).IsRequired();

        builder.Property(s => s.InspectionName)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(s => s.FraRegulation).HasMaxLength(100);
        builder.Property(s => s.FraInspectionType).HasMaxLength(100);
        // CycleMonths is required and CycleDays optional; the interval rule between them is not
        // set here.
        builder.Property(s => s.CycleMonths).IsRequired();
        builder.Property(s => s.CycleDays);

        // Nullable; no default.
        builder.Property(s => s.RequiredCertificationCode)
            .HasMaxLength(50);

        builder.Property(s => s.LastPerformedDate);
        builder.Property(s => s.NextDueDate);

        // The database default of 30 applies only when the column is omitted on insert.
        builder.Property(s => s.WarningDaysBeforeDue)
            .HasDefaultValue(30);

        // EF takes the store default of true as the unset value of this bool, so a CLR false is
        // sent on insert and a new schedule saved with IsActive false stays inactive.
        builder.Property(s => s.IsActive)
            .HasDefaultValue(true);

        builder.Property(s => s.Notes)
            .HasMaxLength(2000);

        // Supports org-scoped active-schedule listing (compliance dashboard)
        builder.HasIndex(s => new { s.OrganizationId, s.IsActive })
            .HasDatabaseName("IX_InspectionSchedules_Active")
            .HasFilter("[DeletedAt] IS NULL AND [IsActive] = 1");

        // Supports per-equipment history queries from the equipment detail page
        builder.HasIndex(s => s.EquipmentId)
            .HasDatabaseName("IX_InspectionSchedules_Equipment")
            .HasFilter("[DeletedAt] IS NULL");

        // Filtered so the due-soon query scans only active rows with an actual due date
        builder.HasIndex(s => s.NextDueDate)
            .HasDatabaseName("IX_InspectionSchedules_NextDueDate")
            .HasFilter("[DeletedAt] IS NULL AND [IsActive] = 1 AND [NextDueDate] IS NOT NULL");

        // Restrict so an equipment row cannot be removed while it still has
        // schedule rows attached.
        builder.HasOne(s => s.Equipment)
            .WithMany()
            .HasForeignKey(s => s.EquipmentId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
