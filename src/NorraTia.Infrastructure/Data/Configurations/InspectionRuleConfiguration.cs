using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for InspectionRule.
///
/// The unique constraint on (EquipmentTypeCode, Era, InspectionCode) enforces
/// one rule per inspection type per era per equipment category at the DB level.
/// A soft-delete query filter excludes deleted rules from queries.
/// </summary>
public class InspectionRuleConfiguration : BaseEntityConfiguration<InspectionRule>
{
    /// <summary>
    /// No relationships are set here; uniqueness and the soft-delete filter carry the rules.
    /// </summary>
    public override void Configure(EntityTypeBuilder<InspectionRule> builder)
    {
        base.Configure(builder);

        builder.ToTable("InspectionRules", "dbo");

        builder.Property(e => e.EquipmentTypeCode)
            .IsRequired()
            .HasMaxLength(100);

        // Stored as the enum name in up to 32 characters; a longer member name would not fit.
        builder.Property(e => e.Era)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(e => e.InspectionCode)
            .IsRequired()
            .HasMaxLength(50);

        // Stored as a string, so renaming TriggerType members changes what is matched in existing
        // rows.
        builder.Property(e => e.TriggerType)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        // CadenceDays and TriggerThreshold are nullable and not enforced here; which one applies
        // depends on TriggerType.
        builder.Property(e => e.CadenceDays);

        builder.Property(e => e.TriggerThreshold);

        builder.Property(e => e.ComplianceStandard)
            .HasMaxLength(100);

        builder.Property(e => e.RegulatoryBody)
            .HasMaxLength(100);

        builder.Property(e => e.Description)
            .HasMaxLength(500);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Deleted rules drop out of the filter, so a rule can be recreated with the same key after
        // soft delete.
        builder.HasIndex(e => new { e.EquipmentTypeCode, e.Era, e.InspectionCode })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Supports fetching all rules for an equipment type and era.
        builder.HasIndex(e => new { e.EquipmentTypeCode, e.Era })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
