using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF configuration for <see cref="LayoutRuleset"/>.
/// Inherits BaseEntityConfiguration for the standard base entity columns and
/// adds a query filter that hides rows with a DeletedAt value.
/// </summary>
public class LayoutRulesetConfiguration : BaseEntityConfiguration<LayoutRuleset>
{
    public override void Configure(EntityTypeBuilder<LayoutRuleset> builder)
    {
        // The base configuration maps DeletedAt, which the query filter and indexes below rely on.
        base.Configure(builder);

        builder.ToTable("LayoutRulesets", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.LayoutId).IsRequired();
        builder.Property(e => e.Name).HasMaxLength(200).IsRequired();
        builder.Property(e => e.RulesetJson).IsRequired();
        builder.Property(e => e.Version).IsRequired();
        builder.Property(e => e.IsActive).IsRequired();
        builder.Property(e => e.MigratedAt);

        // Filtered indexes on the canonical DeletedAt column.
        builder.HasIndex(e => e.LayoutId).HasFilter("[DeletedAt] IS NULL");
        // These indexes get EF's default names.
        builder.HasIndex(e => e.OrganizationId).HasFilter("[DeletedAt] IS NULL");

        // Every query on this entity hides soft-deleted rows unless it calls IgnoreQueryFilters,
        // which is needed to read or restore them.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
