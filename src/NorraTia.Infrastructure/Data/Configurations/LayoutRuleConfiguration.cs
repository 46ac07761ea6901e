/*
 * Maps the LayoutRule entity onto the dbo.LayoutRules table on top of the shared base
 * configuration. It sets required columns and length limits, leaves two properties unmapped, and
 * adds lookup indexes and foreign keys to a base system rule and a source section. Every index is
 * filtered to rows whose DeletedAt is null, matching the global query filter at the end. Rows with
 * DeletedAt set therefore stay in the table but drop out of queries and uniqueness checks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class LayoutRuleConfiguration : BaseEntityConfiguration<LayoutRule>
{
    public override void Configure(EntityTypeBuilder<LayoutRule> builder)
    {
        base.Configure(builder);

        builder.ToTable("LayoutRules", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.LayoutId).IsRequired();
        builder.Property(e => e.BaseSystemRuleId);

        builder.Property(e => e.RuleNumber)
            .IsRequired()
            .HasMaxLength(64);

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(e => e.Description);

        builder.Property(e => e.TriggerType)
            .IsRequired()
            .HasMaxLength(64);

        builder.Property(e => e.ActionType)
            .IsRequired()
            .HasMaxLength(64);

        builder.Property(e => e.EffectiveFrom);
        builder.Property(e => e.EffectiveTo);

        builder.Property(e => e.Priority).IsRequired();
        builder.Property(e => e.IsActive).IsRequired();

        builder.Property(e => e.ConditionExpressionText)
            .IsRequired();

        builder.Property(e => e.ActionParamsJson);
        builder.Property(e => e.CaseyMetadataJson);

        builder.Property(e => e.OverrideReason)
            .HasMaxLength(512);

        builder.Ignore(e => e.IsOverride);
        builder.Ignore(e => e.IsLocal);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Only one live rule may exist per organization, layout, rule number and EffectiveFrom;
        // once rule R1 from a given date has DeletedAt set, a new R1 from that same date can be
        // inserted.
        builder.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.RuleNumber, e.EffectiveFrom })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.LayoutId)
            .HasFilter("[DeletedAt] IS NULL");

        // Also skips rows with no base rule, so the index holds only rules linked to one.
        builder.HasIndex(e => e.BaseSystemRuleId)
            .HasFilter("[DeletedAt] IS NULL AND [BaseSystemRuleId] IS NOT NULL");

        builder.HasIndex(e => e.TriggerType)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.ActionType)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.PrimarySourceSectionId)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.IsActive, e.EffectiveFrom })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.LayoutId, e.RuleNumber })
            .HasFilter("[DeletedAt] IS NULL");

        // With NoAction here and for the section below, the database refuses to delete a base rule
        // or section that any stored rule still references, including rows with DeletedAt set.
        builder.HasOne(e => e.BaseSystemRule)
            .WithMany()
            .HasForeignKey(e => e.BaseSystemRuleId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasOne(e => e.PrimarySourceSection)
            .WithMany()
            .HasForeignKey(e => e.PrimarySourceSectionId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
