/*
 * Maps system rules to dbo.SystemRules on top of the shared base mapping, with required columns,
 * length limits, lookup indexes and links to a rulebook and a primary source section. Every index
 * and the query filter ignore rows whose DeletedAt is set, so soft-deleted rules drop out of LINQ
 * queries and stop counting toward uniqueness.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class SystemRuleConfiguration : BaseEntityConfiguration<SystemRule>
{
    public override void Configure(EntityTypeBuilder<SystemRule> builder)
    {
        // Runs first so the table, index and relationship settings below are layered on whatever
        // the base class configures.
        base.Configure(builder);
        builder.ToTable("SystemRules", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.SystemRulebookId).IsRequired();
        builder.Property(e => e.RuleNumber).IsRequired().HasMaxLength(64);
        builder.Property(e => e.Name).IsRequired().HasMaxLength(256);
        builder.Property(e => e.Description);

        builder.Property(e => e.TriggerType).IsRequired().HasMaxLength(64);
        builder.Property(e => e.ActionType).IsRequired().HasMaxLength(64);

        builder.Property(e => e.EffectiveFrom);
        builder.Property(e => e.EffectiveTo);
        builder.Property(e => e.Priority).IsRequired();
        builder.Property(e => e.IsActive).IsRequired();

        builder.Property(e => e.ConditionExpressionText).IsRequired();
        builder.Property(e => e.ActionParamsJson);
        builder.Property(e => e.AppliesToJson);
        builder.Property(e => e.CaseyMetadataJson);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // Lets one rule number hold several versions told apart by EffectiveFrom: the same
        // organization, rulebook and number with two different start values are both allowed,
        // while a second live row with an equal start is rejected.
        builder.HasIndex(e => new { e.OrganizationId, e.SystemRulebookId, e.RuleNumber, e.EffectiveFrom })
            .IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.SystemRulebookId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.TriggerType).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.ActionType).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.PrimarySourceSectionId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.IsActive, e.EffectiveFrom }).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.SystemRulebookId, e.RuleNumber }).HasFilter("[DeletedAt] IS NULL");

        // NoAction leaves the database to refuse deleting a rulebook or section that rules still
        // point to, and WithMany() with no argument means neither parent exposes a collection of
        // rules.
        builder.HasOne(x => x.SystemRulebook)
            .WithMany()
            .HasForeignKey(x => x.SystemRulebookId)
            .OnDelete(DeleteBehavior.NoAction);
        builder.HasOne(x => x.PrimarySourceSection)
            .WithMany()
            .HasForeignKey(x => x.PrimarySourceSectionId)
            .OnDelete(DeleteBehavior.NoAction);

        // Applies to every LINQ query on this type unless IgnoreQueryFilters is used.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
