/*
 * Maps the AutomationRule entity to the AutomationRules table in the panel schema. It applies the
 * base mapping first, then sets column rules, defaults and indexes. Both foreign keys point to
 * Organization and Layout without navigation properties. Both keys use Restrict, so neither parent
 * row can be deleted while rules still reference it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.PanelPro.Automation;

namespace NorraTia.Infrastructure.Data.Configurations.PanelPro;

/// <summary>
/// Entity Framework configuration for the <see cref="AutomationRule"/> entity.
/// Table lives in the <c>panel</c> schema.
/// </summary>
public class AutomationRuleConfiguration : BaseEntityConfiguration<AutomationRule>
{
    public override void Configure(EntityTypeBuilder<AutomationRule> builder)
    {
        // Runs the BaseEntityConfiguration mapping before the entity-specific table and column
        // settings below.
        base.Configure(builder);

        builder.ToTable("AutomationRules", "panel");

        // Core identity +hierarchy
        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.LayoutId).IsRequired();
        builder.Property(e => e.Name).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Description).HasMaxLength(2000);

        // State
        builder.Property(e => e.IsEnabled).IsRequired().HasDefaultValue(true);

        // Serialised trees — cap at 10_000 characters
        builder.Property(e => e.ExpressionTreeJson).IsRequired().HasMaxLength(10000);
        // Both serialised trees are required, so saving a rule with either tree null fails at the
        // database.
        builder.Property(e => e.ActionTreeJson).IsRequired().HasMaxLength(10000);

        // Triggers
        builder.Property(e => e.Priority).IsRequired().HasDefaultValue(0);
        builder.Property(e => e.TriggerCount).IsRequired().HasDefaultValue(0);
        builder.Property(e => e.DebounceMs).IsRequired().HasDefaultValue(1000);

        // Indexes
        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.LayoutId);
        // These composite indexes lead with LayoutId, so one index serves lookups of enabled rules
        // per layout and the other serves priority ordering within a layout.
        builder.HasIndex(e => new { e.LayoutId, e.IsEnabled });
        builder.HasIndex(e => new { e.LayoutId, e.Priority });

        // Foreign keys — no cascading delete per project convention
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // With Restrict, deleting a Layout that still has rules fails until those rules are
        // removed or reassigned.
        builder.HasOne<Layout>()
            .WithMany()
            .HasForeignKey(e => e.LayoutId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
