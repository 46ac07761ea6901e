using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core fluent config for ConditionAssessment.
///
/// PhotoUrisJson + RegulatoryCompliancePointsJson are nvarchar(max) columns
/// holding JSON text. From EF's perspective they are flat string columns, with
/// JSON semantics defined in the application layer.
/// </summary>
public class ConditionAssessmentConfiguration : BaseEntityConfiguration<ConditionAssessment>
{
    public override void Configure(EntityTypeBuilder<ConditionAssessment> builder)
    {
        // Runs first so the shared base mappings are in place before this type's own settings are
        // layered on or override them.
        base.Configure(builder);

        builder.ToTable("ConditionAssessments", schema: "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.RollingStockId).IsRequired();

        // Enum stored as its name, so renaming an enum member orphans existing rows; the longest
        // name must fit in 32 characters.
        builder.Property(e => e.Era)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(e => e.AssessedAt).IsRequired();
        builder.Property(e => e.AssessedByCertificationId);
        builder.Property(e => e.AssessedByName).HasMaxLength(200);

        // The four grade columns store enum names capped at 20 characters each, so a longer member
        // name will not fit.
        builder.Property(e => e.OverallGrade)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);
        builder.Property(e => e.MechanicalGrade)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);
        builder.Property(e => e.CosmeticGrade)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);
        builder.Property(e => e.OperationalGrade)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(e => e.AssessmentNotes);
        // No length given, so the JSON text columns map to nvarchar(max); EF does not validate the
        // JSON content.
        builder.Property(e => e.PhotoUrisJson);
        builder.Property(e => e.RegulatoryCompliancePointsJson);

        // Unique public id among non-deleted rows.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Historical-by-equipment lookup index.
        builder.HasIndex(e => new { e.RollingStockId, e.AssessedAt })
            .HasFilter("[DeletedAt] IS NULL");

        // Org+date for fleet-wide recent-assessments panel.
        builder.HasIndex(e => new { e.OrganizationId, e.AssessedAt })
            .HasFilter("[DeletedAt] IS NULL");

        // Every query skips soft-deleted rows unless it calls IgnoreQueryFilters, which matches
        // the filtered indexes above.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
