/*
 * Maps automoderation rules to the AutoModerationRules table, layering required flags, column
 * lengths, decimal precision and two indexes on top of whatever the shared base configuration sets
 * up. Free-text pattern, exempt-role and whitelist fields are unbounded nvarchar(max), while short
 * descriptors such as category, action and severity get fixed limits.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Moderation;

namespace NorraTia.Infrastructure.Data.Configurations.Moderation;

public class AutoModerationRuleConfiguration : BaseEntityConfiguration<AutoModerationRule>
{
    public override void Configure(EntityTypeBuilder<AutoModerationRule> builder)
    {
        base.Configure(builder);

        builder.ToTable("AutoModerationRules");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.RuleName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.RuleCategory).IsRequired().HasMaxLength(100);
        builder.Property(e => e.DetectionType).IsRequired().HasMaxLength(100);
        builder.Property(e => e.TriggerPattern).HasColumnType("nvarchar(max)");
        builder.Property(e => e.AIModelName).HasMaxLength(200);
        // decimal(5,2) holds at most three digits before and two after the point, so 0.85 or 87.50
        // fits but 1000 does not.
        builder.Property(e => e.ConfidenceThreshold).IsRequired().HasPrecision(5, 2);
        builder.Property(e => e.ActionType).IsRequired().HasMaxLength(100);
        builder.Property(e => e.Severity).IsRequired().HasMaxLength(40);
        builder.Property(e => e.CustomMessage).HasMaxLength(1000);
        builder.Property(e => e.ExemptRoles).HasColumnType("nvarchar(max)");
        builder.Property(e => e.WhitelistedTerms).HasColumnType("nvarchar(max)");
        builder.Property(e => e.Accuracy).HasPrecision(5, 2);

        builder.HasIndex(e => e.OrganizationId);
        // Only rows whose DeletedAt is null enter this index.
        builder.HasIndex(e => e.IsActive).HasFilter("[DeletedAt] IS NULL");
    }
}
